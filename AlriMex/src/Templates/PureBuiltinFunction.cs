/*
 * Builtin step delegate that receives only the parameters and no host.
 */
namespace AlriMex.Templates;

public delegate StepOutput PureBuiltinFunction(ParameterBag parameters);
