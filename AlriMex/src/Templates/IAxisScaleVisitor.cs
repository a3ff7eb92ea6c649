/*
 * Double-dispatch visitor with one Visit overload for each of six concrete axis scale classes.
 */
namespace AlriMex.Templates;

public interface IAxisScaleVisitor {
	void Visit(CategoryAxisScale p0);

	void Visit(DateAxisScale p0);

	void Visit(LinearAxisScale p0);

	void Visit(Log10AxisScale p0);

	void Visit(Log2AxisScale p0);

	void Visit(TalbotLinHanrahanAxisScale p0);
	}
