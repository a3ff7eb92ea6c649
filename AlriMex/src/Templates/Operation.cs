namespace AlriMex.Templates;

using System;
using System.Collections.Generic;
using AlriMex.Data;
using AlriMex.TemplateProcessing;

/// <summary>Where an operation's help lives: a page of the help folder, or a topic number.</summary>
public sealed record HelpContext(string? Url, int ChmId);

/// <summary>
/// An analysis: the questions it asks, the steps that compute it and the report template its
/// results fill (none when a step reports through the host itself).
/// </summary>
public sealed class Operation(string name, string title, HelpContext help, Parameter[] parameters, IBuiltin[] steps, string? report)
{
    public string Name => name;
    public string Title => title;
    public HelpContext HelpContext => help;
    public IReadOnlyList<Parameter> Parameters => parameters;
    public IReadOnlyList<IBuiltin> Steps => steps;
    public string? Report => report;
    public bool HasPrerequisites => false;
}

/// <summary>What a step gives back: named results.</summary>
public sealed class StepOutput
{
    public ParameterBag Parameters { get; } = new();
}

/// <summary>Runs an operation for a host.</summary>
public interface ITemplateProcessor
{
    OperationResult? Execute(Operation operation, ParameterBag parameters);
}

/// <summary>The values an operation ended with.</summary>
public sealed record OperationResult(ParameterBag ParameterBag);

public interface IPreferencesAndProgressBar : IPreferences, IProgressBarHost
{
}

/// <summary>What runs an operation needs from the program: answers, output and messages.</summary>
public interface ITemplateHost : IPreferencesAndProgressBar, IScriptEngineHost, ISession
{
    Operation Operation { get; set; }
    bool CanCombine(Parameter parameter);
    void PrepareParameter(ITemplateProcessor processor, Parameter parameter, ParameterBag context);
    /// <summary>Answers the parameters that can be asked together; null when the user cancels.</summary>
    ParameterBag FillAndValidateCombinedParameters(ITemplateProcessor processor, ParameterBag context);
    /// <summary>Answers one parameter; null when the user cancels.</summary>
    ParameterBag FillParameter(ITemplateProcessor processor, Parameter parameter, ParameterBag context, bool shouldCombine);
    ParameterBag Amend(IFillable options, ParameterBag context);
    object? OutputReport(IRenderable renderable, Operation operation, object? preferredOutputLocation, object? run);
    void OutputFrame(DataFrame frame, bool keepSelection, bool isFormulae, string missingIndicator, PaneAndPosition preferredOutputLocation, RelativePosition defaultPosition);
    bool GetBoolean(string prompt, string title, bool initialValue, out bool cancelled);
    void Error(string message, string caption);
    void Warning(string message, string caption);
}

public interface IScriptEngine
{
    string Language { get; }
}

/// <summary>The user's settings that analyses read.</summary>
public sealed class SDPreferences
{
    public bool CanDefaultConfidenceInterval { get; set; }
    public double DefaultConfidenceInterval { get; set; } = .95;
    /// <summary>Decimal places shown for results; p values below 10^-places show as "&lt; 0.0001".</summary>
    public int DecimalPlaces { get; set; } = 4;
}

/// <summary>A text summary a step hands to its host.</summary>
public sealed class SummaryStatisticsOptions : IFillable
{
    public string FillerToUse => "summary";
    public string Text { get; init; } = "";
}

/// <summary>Where output goes in a window; null parts mean the host's choice.</summary>
public sealed record PaneAndPosition(object? Pane, object? Position);

/// <summary>An operation's report template with the values that fill it.</summary>
public sealed class ReportTemplateAndParameters(Operation operation, ParameterBag parameters) : IRenderable
{
    public Operation Operation => operation;
    public ParameterBag Parameters => parameters;

    public void Accept(IRenderableVisitor visitor) => visitor.Visit(this);
}

/// <summary>A step body, wrapped by how much of the host it may reach.</summary>
public abstract class BuiltinBase(string name) : IBuiltin
{
    public string Name => name;

    public abstract StepOutput Invoke(ITemplateHost host, ParameterBag parameters);

    public InputDuringStep RequiresInputGiven(ParameterBag parameters) => InputDuringStep.Never;
}

public sealed class Builtin(string name, BuiltinFunction function) : BuiltinBase(name)
{
    public override StepOutput Invoke(ITemplateHost host, ParameterBag parameters) => function(host, parameters);
}

public sealed class PureBuiltin(string name, PureBuiltinFunction function) : BuiltinBase(name)
{
    public override StepOutput Invoke(ITemplateHost host, ParameterBag parameters) => function(parameters);
}

public sealed class SafeBuiltin(string name, SafeBuiltinFunction function) : BuiltinBase(name)
{
    public override StepOutput Invoke(ITemplateHost host, ParameterBag parameters) => function(host, parameters);
}

/// <summary>A step's refusal of its data: the processor tells it through the host's Error.</summary>
public sealed class OperationException(string message) : Exception(message);
