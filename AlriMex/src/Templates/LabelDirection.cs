/*
 * Lists orientation choices for labels, including sloping upward and sloping downward.
 */
namespace AlriMex.Templates;

public enum LabelDirection {
	Across,
	Up,
	Down,
	SlopeUp,
	SlopeDown
	}
