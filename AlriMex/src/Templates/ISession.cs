/*
 * Stores session parameters in one bag keyed per operation and in a second bag shared across all
 * operations.
 */
using System.Collections.Generic;

namespace AlriMex.Templates;

public interface ISession {
	IDictionary<string, ParameterBag> SessionParametersPerOperation { get; }

	ParameterBag SessionParametersAcrossOperations { get; }
	}
