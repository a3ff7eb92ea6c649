/*
 * Offers two frame layouts. Long is declared first, so it is the default zero value.
 */
namespace AlriMex.R;

public enum FrameType {
	Long,
	Wide
	}
