/*
 * Gives the presentation choice for options: radio buttons or a dropdown.
 */
namespace AlriMex.Templates;

public enum OptionFormatType {
	Radio,
	Dropdown
	}
