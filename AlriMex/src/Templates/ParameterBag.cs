/*
 * Holds an operation's named values in insertion order. Each value is a FilledParameter marked as
 * input or output, and its accessors convert the held object when read. Adding an existing name
 * removes the old entry and appends the new one at the end. Lookups scan the list from the start.
 */
namespace AlriMex.Templates;

using System;
using System.Collections.Generic;
using System.Globalization;
using AlriMex.Data;

/// <summary>A value given to, or produced by, an operation.</summary>
public sealed class FilledParameter
{
    public FilledParameter(object? value, FilledParameterDirection direction)
    {
        AsObject = value;
        Direction = direction;
    }

    public object? AsObject { get; }
    public FilledParameterDirection Direction { get; }
    /// <summary>
    /// A null value counts as no data; HtmlRenderer leaves out any report line that needs such a
    /// value.
    /// </summary>
    public bool HasData => AsObject != null;
    public bool IsDataFrame => AsObject is DataFrame;
    public DataFrame AsDataFrame => (DataFrame)AsObject!;
    /// <summary>
    /// Converts with the invariant culture, so the text "1.5" gives 1.5, and a null gives 0.
    /// </summary>
    public double AsDouble => Convert.ToDouble(AsObject, CultureInfo.InvariantCulture);
    /// <summary>
    /// True only for a boxed true; the text "true" gives false.
    /// </summary>
    public bool AsBoolean => AsObject is true;
    public string AsString => Convert.ToString(AsObject, CultureInfo.InvariantCulture) ?? "";
}

public static class FilledParameterFactory
{
    public static FilledParameter Input(object? value) => new(value, FilledParameterDirection.Input);

    public static FilledParameter Output(object? value) => new(value, FilledParameterDirection.Output);
}

/// <summary>Named values, in the order they were added; a name added again replaces its value.</summary>
public sealed class ParameterBag
{
    private readonly List<KeyValuePair<string, FilledParameter>> pairs = [];

    public IEnumerable<KeyValuePair<string, FilledParameter>> Pairs => pairs;

    public FilledParameter this[string name] => TryGetValue(name, out var value) ? value : throw new KeyNotFoundException(name);

    public bool TryGetValue(string name, out FilledParameter value)
    {
        var index = pairs.FindIndex(p => p.Key == name);
        // On a miss, the out value is null and the method returns false.
        value = index < 0 ? null! : pairs[index].Value;
        return index >= 0;
    }

    public void Add(string name, FilledParameter value)
    {
        // Replacing an entry moves it to the end: with [a, b] in the bag, Add(a) leaves [b, a].
        pairs.RemoveAll(p => p.Key == name);
        pairs.Add(new(name, value));
    }

    public void AddInput(string name, object? value) => Add(name, FilledParameterFactory.Input(value));

    public void AddOutput(string name, object? value) => Add(name, FilledParameterFactory.Output(value));

    public void AddRange(ParameterBag other)
    {
        // Values from `other` replace any of the same name here and keep `other`'s order.
        foreach (var pair in other.pairs) Add(pair.Key, pair.Value);
    }
}
