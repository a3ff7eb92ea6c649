/*
 * Two output targets, with Frame as the zero default and Report as one.
 */
namespace AlriMex.UI;

public enum OutputType
{
    Frame = 0,
    Report = 1
}
