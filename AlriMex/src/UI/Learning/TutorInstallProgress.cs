/*
 * Immutable progress report holding a stage name, bytes received and an optional total.
 */
namespace AlriMex.UI.Learning;
internal readonly record struct TutorInstallProgress(string Stage, long Received = 0, long? Total = null);
