namespace AlriMex.R;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>Where a run's input frame sits in a workbook, as its run record names it.</summary>
public sealed class FramePointer
{
    public string? File { get; set; }
    public string? Path { get; set; }
    public string? Sheet { get; set; }
    public string? Mode { get; set; }
    public List<ColumnPointer> Columns { get; set; } = [];

    /// <summary>The pointer of a record's "frame" input.</summary>
    public static FramePointer From(JsonElement input)
    {
        static string? Text(JsonElement parent, string name) =>
            parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        return new FramePointer
        {
            File = Text(input, "file"), Path = Text(input, "path"), Sheet = Text(input, "sheet"), Mode = Text(input, "mode"),
            Columns = input.GetProperty("columns").EnumerateArray().Select(column => new ColumnPointer
            {
                Column = column.GetProperty("column").GetInt32(),
                FirstRow = column.GetProperty("rows")[0].GetInt32(),
                LastRow = column.GetProperty("rows")[1].GetInt32(),
                Title = Text(column, "title") ?? "",
                Sheet = Text(column, "sheet"),
                Hash = Text(column, "hash"),
                HasTitle = column.TryGetProperty("hasTitle", out var hasTitle) && hasTitle.ValueKind == JsonValueKind.True,
            }).ToList(),
        };
    }
}

/// <summary>One column of a frame pointer: its 1-based column and rows, title and the hash of its values.</summary>
public sealed class ColumnPointer
{
    public int Column { get; set; }
    public int FirstRow { get; set; }
    public int LastRow { get; set; }
    public string Title { get; set; } = "";
    public string? Sheet { get; set; }
    public string? Hash { get; set; }
    public bool HasTitle { get; set; }
}

/// <summary>The values a frame pointer reads now, or why they can't be read.</summary>
public sealed class FrameValues
{
    public List<ColumnValues> Columns { get; } = [];
    public string? Unavailable { get; set; }
}

public sealed class ColumnValues
{
    public string? Title { get; set; }
    public object?[] Values { get; set; } = [];
    /// <summary>The column was found away from its recorded place.</summary>
    public bool Moved { get; set; }
    /// <summary>No column holds the recorded values any more.</summary>
    public bool Changed { get; set; }
}

/// <summary>R code that redoes a run: whether a recipe exists for its operation, and whether its data could be had.</summary>
internal sealed record RScript(string Text, bool HasRecipe, string Detail, bool DataUnavailable);
