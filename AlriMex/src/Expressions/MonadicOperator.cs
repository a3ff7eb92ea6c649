/*
 * Lists the unary operators for expressions: factorial, logical not and negation.
 */
namespace AlriMex.Expressions;

public enum MonadicOperator {
	Factorial,
	Not,
	Negate
	}
