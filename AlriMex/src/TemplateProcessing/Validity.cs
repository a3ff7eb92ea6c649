/*
 * Lists validation outcome states, including one that asks for more information.
 */
namespace AlriMex.TemplateProcessing;

public enum Validity {
	None,
	Valid,
	Invalid,
	NeedMoreInformation
	}
