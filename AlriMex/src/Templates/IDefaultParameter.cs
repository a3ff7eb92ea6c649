/*
 * Gives an optional default of a struct type, computed from a processor and parameters.
 */
using System;

namespace AlriMex.Templates;

internal interface IDefaultParameter<T> where T: struct {
	bool HasDefaultValue { get; }
	Nullable<T> DefaultValue(ITemplateProcessor processor, ParameterBag parameters);
	}
