/*
 * Linear axis scale that adds a tic interval and the value of the first major tic.
 */
namespace AlriMex.Templates;

public interface ILinearAxisScale : IAxisScale {
	double Interval { get; }
	double FirstMajorTicValue { get; }
}
