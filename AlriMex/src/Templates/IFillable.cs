/*
 * Exposes the name of the filler that an object should use.
 */
namespace AlriMex.Templates;

public interface IFillable {
	string FillerToUse { get; }
}
