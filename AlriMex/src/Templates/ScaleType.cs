/*
 * Axis scale kinds with explicit values. NotSet is -1, so default(ScaleType) is Linear.
 */
namespace AlriMex.Templates;

public enum ScaleType {
	NotSet = -1,
	Linear = 0,
	LogNatural = 1,
	Log10 = 2,
	Date = 3,
	Category = 4
	}
