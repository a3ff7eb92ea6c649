/*
 * Sets the order for reading two-dimensional data. NotSet is the default zero value.
 */
namespace AlriMex.Templates;

public enum DataAcquisitionMode2D {
	NotSet,
	GroupThenBlock,
	BlockThenGroup
	}
