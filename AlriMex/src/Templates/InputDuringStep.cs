/*
 * Says whether a step never needs input or sometimes or always does.
 */
namespace AlriMex.Templates;

public enum InputDuringStep {
	Never,
	SometimesOrAlways
	}
