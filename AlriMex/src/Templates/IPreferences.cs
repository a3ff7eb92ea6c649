/*
 * Combines the formatting helpers with access to an SDPreferences object.
 */
namespace AlriMex.Templates;

public interface IPreferences : IFormatting {
	SDPreferences Preferences { get; }
}
