/*
 * Gives the direction of a filled parameter: Output, Input or Default.
 */
namespace AlriMex.Templates;

public enum FilledParameterDirection {
	Output,
	Input,
	Default
	}
