/*
 * A named builtin that can be invoked with a host and parameters and that reports whether it needs
 * input.
 */
namespace AlriMex.Templates;

public interface IBuiltin : IMightRequireInput {
	StepOutput Invoke(ITemplateHost host, ParameterBag parameters);
	string Name { get; }
	}
