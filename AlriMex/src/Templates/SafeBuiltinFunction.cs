/*
 * Builtin step delegate that receives a preferences-and-progress host instead of the full template
 * host.
 */
namespace AlriMex.Templates;

public delegate StepOutput SafeBuiltinFunction(IPreferencesAndProgressBar host, ParameterBag parameters);
