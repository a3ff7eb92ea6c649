/*
 * Lists four responses to a validation result. None is the default zero value.
 */
namespace AlriMex.TemplateProcessing;

public enum ValidationAction {
	None,
	CancelOperation,
	UseAsIs,
	RequestAgain
	}
