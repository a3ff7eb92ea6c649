/*
 * An expression tree node accepts a visitor and computes its own DataType from the types of the
 * passed variables.
 */
namespace AlriMex.Expressions;

public interface INode {
	void Accept(IExpressionVisitor visitor);
	DataType DataType(DataType[] passedVariableTypes);
	}
