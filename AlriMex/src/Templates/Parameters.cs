namespace AlriMex.Templates;

using System;
using System.Collections.Generic;
using AlriMex.Data;

/// <summary>A question an operation asks before its steps run.</summary>
public abstract class Parameter
{
    protected Parameter(string name, string prompt)
    {
        Name = name;
        PromptText = prompt;
    }

    public string Name { get; }
    public string PromptText { get; }

    /// <summary>When set, the question is asked only if it holds for the values given so far.</summary>
    public Func<ParameterBag, bool>? AcquireIf { get; init; }

    public bool HasAcquireIfTrue => AcquireIf != null;

    public bool AcquireIfTrue(ITemplateProcessor processor, ParameterBag context) => AcquireIf?.Invoke(context) ?? true;

    public string Prompt(ITemplateProcessor processor, ParameterBag context, string name) => PromptText;
}

/// <summary>Worksheet columns, between a least and a most.</summary>
public sealed class FrameParameter(string name, string prompt, int minimum, int maximum) : Parameter(name, prompt)
{
    public DataAcquisitionMode DataAcquisitionMode { get; init; }
    public bool PreserveRowAlignment => DataAcquisitionMode == DataAcquisitionMode.NumericKeepMissing;
    public bool HasLength => false;

    public int MinimumColumns(ITemplateProcessor processor, ParameterBag context) => minimum;

    public int MaximumColumns(ITemplateProcessor processor, ParameterBag context) => maximum;

    public int Length(ITemplateProcessor processor, ParameterBag context) => 0;
}

/// <summary>The four counts of a 2×2 table, each under its own name.</summary>
public sealed class Double2By2Parameter(string name, string prompt) : Parameter(name, prompt)
{
    public string TopLeftName => Name + "_a";
    public string TopRightName => Name + "_b";
    public string BottomLeftName => Name + "_c";
    public string BottomRightName => Name + "_d";
    public string? RowsPrompt { get; init; }
    public string? ColumnsPrompt { get; init; }
    public string? TopRowPrompt { get; init; }
    public string? BottomRowPrompt { get; init; }
    public string? LeftColumnPrompt { get; init; }
    public string? RightColumnPrompt { get; init; }
}

/// <summary>A confidence level between 0 and 1.</summary>
public sealed class ConfidenceIntervalParameter(string name, string prompt) : Parameter(name, prompt), IDefaultParameter<double>
{
    public bool CanDefault { get; init; } = true;
    public bool HasDefaultValue => true;

    public double? DefaultValue(ITemplateProcessor processor, ParameterBag parameters) => .95;
}

public sealed class BooleanParameter(string name, string prompt, bool initial = false) : Parameter(name, prompt), IDefaultParameter<bool>
{
    public bool HasDefaultValue => true;

    public bool? DefaultValue(ITemplateProcessor processor, ParameterBag parameters) => initial;
}

/// <summary>One of several choices, each a value and its label.</summary>
public sealed class OptionParameter(string name, string prompt, (string Value, string Label)[] choices, string? initial = null) : Parameter(name, prompt)
{
    public IReadOnlyList<(string Value, string Label)> Choices => choices;

    public string? DefaultValue(ITemplateProcessor processor, ParameterBag parameters) => initial;
}

/// <summary>Several switches, each given under its own name.</summary>
public sealed class OptionsParameter(string name, string prompt, params OptionsParameter.Option[] options) : Parameter(name, prompt)
{
    public sealed record Option(string Name, string Label, bool Selected);

    public IReadOnlyList<Option> Options => options;
}
