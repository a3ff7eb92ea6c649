namespace AlriMex.R {
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;

/// <summary>
/// This interface defines a complete generic visitor for a parse tree produced
/// by <see cref="RResultsParser"/>.
/// </summary>
/// <typeparam name="Result">
/// The return type of the visit operation. Use <see cref="AbstractParseTreeVisitor{Result}"/> for operations with no return type.
/// </typeparam>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
[System.CLSCompliant(false)]
public interface IRResultsVisitor<Result> : IParseTreeVisitor<Result> {
	/// <summary>
	/// Visit a parse tree produced by <see cref="RResultsParser.compileUnit"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitCompileUnit([NotNull] RResultsParser.CompileUnitContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="RResultsParser.stanza"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitStanza([NotNull] RResultsParser.StanzaContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="RResultsParser.nameAndData"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitNameAndData([NotNull] RResultsParser.NameAndDataContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="RResultsParser.charts"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitCharts([NotNull] RResultsParser.ChartsContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="RResultsParser.chartRow"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitChartRow([NotNull] RResultsParser.ChartRowContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="RResultsParser.path"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitPath([NotNull] RResultsParser.PathContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="RResultsParser.nameAndValues"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitNameAndValues([NotNull] RResultsParser.NameAndValuesContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="RResultsParser.dataAndValues"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDataAndValues([NotNull] RResultsParser.DataAndValuesContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="RResultsParser.titleAndValues"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitTitleAndValues([NotNull] RResultsParser.TitleAndValuesContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="RResultsParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitExpression([NotNull] RResultsParser.ExpressionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="RResultsParser.term"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitTerm([NotNull] RResultsParser.TermContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="RResultsParser.vector"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitVector([NotNull] RResultsParser.VectorContext context);
}
} // namespace AlriMex.R
