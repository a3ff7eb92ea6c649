/*
 * Security levels numbered 1 to 3, so a default zero matches no named member.
 */
namespace AlriMex.UI.Learning;

internal enum AISecurityLevel
{
    Unrestricted = 1,
    DataSharingRestricted = 2,
    AIRestricted = 3
}
