/*
 * Visitor over the renderable kinds: a report template with its parameters, a chart definition and
 * two picture types.
 */
using AlriMex.Charting;

namespace AlriMex.Templates;

public interface IRenderableVisitor {
	void Visit(ReportTemplateAndParameters victim);

	void Visit(ChartDefinition victim);

	void Visit(ReportPicture victim);

	void Visit(ReportVectorPicture victim);
	}
