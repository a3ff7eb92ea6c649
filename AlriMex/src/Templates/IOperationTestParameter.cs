/*
 * Internal pair of a name string and a value string, both settable.
 */
namespace AlriMex.Templates;

internal interface IOperationTestParameter {
	string Name { get; set; }
	string Value { get; set; }
	}
