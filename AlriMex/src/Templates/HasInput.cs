/*
 * Says whether input exists and, if it does not, whether its type was found.
 */
namespace AlriMex.Templates;

public enum HasInput {
	Yes,
	NoAndTypeFound,
	NoAndTypeNotFound
	}
