/*
 * Chooses whether groups are identified directly or by treatment and block.
 */
namespace AlriMex.Templates;

public enum GroupIdentifierMode {
	GroupIdentifier,
	TreatmentAndBlock
	}
