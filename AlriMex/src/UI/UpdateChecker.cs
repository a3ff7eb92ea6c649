/*
 * Declares a status-change event delegate and a timing enum for before or after an operation.
 */
using System.Text.Json;

namespace AlriMex.UI;

internal delegate void StatusChangedEventHandler(object sender, UpdateCheckerEventArgs e);

public enum SuggestionTime
{
    BeforeOperation,
    AfterOperation
}
