/*
 * Names six ways to order colors. Unsorted is declared last, so default(ColorSortOrder) is Name.
 */
namespace AlriMex.BRIRERIAControls;

public enum ColorSortOrder {
	Name,
	Brightness,
	Hue,
	Saturation,
	Distance,
	Unsorted
	}
