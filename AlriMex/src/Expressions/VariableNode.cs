/*
 * Expression node naming a passed-in variable by one-based Index and typing it from the passed
 * variable types.
 */
using System;



namespace AlriMex.Expressions {
	public class VariableNode : INode {
		public int Index { get; set; }
		public DataType DataType(DataType[] passedVariableTypes) {
			if (passedVariableTypes.Length < Index) {
				throw new Exception("You can only use a variable that will be passed into the expression. You've used variable " + Index + ", but only " + passedVariableTypes.Length + " variable(s) will be passed in.");
			}
			// One-based: with two types passed, Index 2 reads element 1, while Index 3 throws
			// above.
			return passedVariableTypes[Index - 1];
		}
		public void Accept(IExpressionVisitor visitor) {
			visitor.Visit(this);
		}
	}
}
