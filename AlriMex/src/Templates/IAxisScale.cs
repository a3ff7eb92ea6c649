/*
 * Axis scale contract that exposes the data range and scale range, produces tics, and dispatches
 * to a visitor by its concrete type.
 */
using System.Collections.Generic;

namespace AlriMex.Templates;

public interface IAxisScale {
	double MinimumDataValue { get; }
	double MaximumDataValue { get; }
	double MinimumScaleValue { get; }
	double MaximumScaleValue { get; }
	IList<Tic> Tics();
	void Accept(IAxisScaleVisitor visitor);
}
