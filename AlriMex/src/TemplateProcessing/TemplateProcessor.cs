namespace AlriMex.TemplateProcessing;

using System;
using System.Collections.Generic;
using AlriMex.Templates;

/// <summary>
/// Runs an operation: asks the host for each parameter (one at a time, or together where the
/// host can combine them), invokes the steps in order, and hands the filled report template to
/// the host with the run and its record. A step that refuses its data ends in the host's Error.
/// </summary>
public sealed class TemplateProcessor(ITemplateHost host) : ITemplateProcessor
{
    public OperationResult? Execute(Operation operation, ParameterBag parameters)
    {
        host.Operation = operation;
        var run = new OperationRun(operation, parameters);
        var combined = new List<Parameter>();
        foreach (var parameter in operation.Parameters)
        {
            host.PrepareParameter(this, parameter, parameters);
            if (host.CanCombine(parameter))
            {
                combined.Add(parameter);
                continue;
            }
            if (!Take(run, host.FillParameter(this, parameter, parameters, false), [parameter], parameters)) return null;
        }
        if (combined.Count > 0 && !Take(run, host.FillAndValidateCombinedParameters(this, parameters), combined, parameters)) return null;
        foreach (var step in operation.Steps)
        {
            StepOutput output;
            try
            {
                output = step.Invoke(host, parameters);
            }
            catch (OperationException refusal)
            {
                host.Error(refusal.Message, operation.Title);
                return null;
            }
            if (output == null) return null;
            parameters.AddRange(output.Parameters);
        }
        if (operation.Report != null)
        {
            run.Record = RunRecord.Write(run, parameters);
            host.OutputReport(new ReportTemplateAndParameters(operation, parameters), operation, null, run);
        }
        return new OperationResult(parameters);
    }

    /// <summary>Adds the host's answers to the run's values and notes each asked parameter; false when cancelled.</summary>
    private bool Take(OperationRun run, ParameterBag? answers, IEnumerable<Parameter> asked, ParameterBag parameters)
    {
        if (answers == null) return false;
        parameters.AddRange(answers);
        foreach (var parameter in asked)
            if (answers.TryGetValue(parameter.Name, out var value) || parameter is Double2By2Parameter or OptionsParameter && answers.Pairs.Any())
                run.Note(parameter, parameter.Prompt(this, parameters, parameter.Name), "", value, answers);
        return true;
    }
}

/// <summary>The script languages an operation's steps may call on. The analyses here need none.</summary>
public sealed class ScriptEngine : IScriptEngine
{
    public string Language => "";

    public static bool CanHandle(string language) => false;
}
