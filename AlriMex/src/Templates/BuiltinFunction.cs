/*
 * Delegate for a builtin step that receives a template host and parameters and returns a
 * StepOutput.
 */
namespace AlriMex.Templates;

public delegate StepOutput BuiltinFunction(ITemplateHost host, ParameterBag parameters);
