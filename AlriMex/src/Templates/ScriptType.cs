/*
 * Script kinds: expression, function, method, multiple methods and validator.
 */
namespace AlriMex.Templates;

public enum ScriptType {
	Expression,
	Function,
	Method,
	MultipleMethods,
	Validator
	}
