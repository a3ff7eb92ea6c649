/*
 * Reports from the given parameters whether a step never needs input or sometimes or always does.
 */
namespace AlriMex.Templates;

public interface IMightRequireInput {
	InputDuringStep RequiresInputGiven(ParameterBag parameters);
	}
