/*
 * Picks one of three color channels. Blue is declared before Green, so the underlying values are
 * Red 0, Blue 1 and Green 2.
 */
namespace AlriMex.BRIRERIAControls;

public enum ZAxis {
	Red,
	Blue,
	Green
	}
