/*
 * Lists named constants for expressions: two numeric values, E and Pi, and two boolean values.
 */
namespace AlriMex.Expressions;

public enum ParserConstant {
	E,
	False,
	Pi,
	True
	}
