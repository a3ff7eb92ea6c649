/*
 * Lists the four value types that an expression node can report.
 */
namespace AlriMex.Expressions;

public enum DataType {
	Boolean,
	Double,
	Integer,
	String
	}
