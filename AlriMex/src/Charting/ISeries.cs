namespace AlriMex.Charting;
/// <summary>
/// An interface for chart series data.
/// </summary>
public interface ISeries
{
    /// <summary>
    /// Gets or sets the title.
    /// </summary>
    /// <value>The title.</value>
    string Title { get; set; }
}
