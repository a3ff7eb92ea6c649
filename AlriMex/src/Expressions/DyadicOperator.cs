/*
 * Lists the binary operators that expressions can apply, covering arithmetic, comparison and
 * logical operations.
 */
namespace AlriMex.Expressions;

public enum DyadicOperator {
	Pow,
	Multiply,
	Divide,
	IntegerDivide,
	Modulo,
	Add,
	Subtract,
	Equal,
	GreaterThan,
	GreaterThanOrEqual,
	LessThan,
	LessThanOrEqual,
	NotEqual,
	And,
	Or
	}
