/*
 * Describes where data came from as a type plus an integer group. OriginType declares only
 * Worksheet.
 */
namespace AlriMex.Data;

public interface IOrigin {
	OriginType Type { get; }
	int OriginGroup { get; }
}

public enum OriginType {
	Worksheet,
	}
