/*
 * Names the three color sets a caller can choose between.
 */
namespace AlriMex.BRIRERIAControls;

public enum ColorSet {
	System,
	Web,
	Custom
	}
