namespace AlriMex.R {
using Antlr4.Runtime.Misc;
using IParseTreeListener = Antlr4.Runtime.Tree.IParseTreeListener;

/// <summary>
/// This interface defines a complete listener for a parse tree produced by
/// <see cref="RResultsParser"/>.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
[System.CLSCompliant(false)]
public interface IRResultsListener : IParseTreeListener {
	/// <summary>
	/// Enter a parse tree produced by <see cref="RResultsParser.compileUnit"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCompileUnit([NotNull] RResultsParser.CompileUnitContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="RResultsParser.compileUnit"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCompileUnit([NotNull] RResultsParser.CompileUnitContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="RResultsParser.stanza"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStanza([NotNull] RResultsParser.StanzaContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="RResultsParser.stanza"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStanza([NotNull] RResultsParser.StanzaContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="RResultsParser.nameAndData"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterNameAndData([NotNull] RResultsParser.NameAndDataContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="RResultsParser.nameAndData"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitNameAndData([NotNull] RResultsParser.NameAndDataContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="RResultsParser.charts"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCharts([NotNull] RResultsParser.ChartsContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="RResultsParser.charts"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCharts([NotNull] RResultsParser.ChartsContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="RResultsParser.chartRow"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterChartRow([NotNull] RResultsParser.ChartRowContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="RResultsParser.chartRow"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitChartRow([NotNull] RResultsParser.ChartRowContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="RResultsParser.path"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterPath([NotNull] RResultsParser.PathContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="RResultsParser.path"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitPath([NotNull] RResultsParser.PathContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="RResultsParser.nameAndValues"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterNameAndValues([NotNull] RResultsParser.NameAndValuesContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="RResultsParser.nameAndValues"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitNameAndValues([NotNull] RResultsParser.NameAndValuesContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="RResultsParser.dataAndValues"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDataAndValues([NotNull] RResultsParser.DataAndValuesContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="RResultsParser.dataAndValues"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDataAndValues([NotNull] RResultsParser.DataAndValuesContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="RResultsParser.titleAndValues"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTitleAndValues([NotNull] RResultsParser.TitleAndValuesContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="RResultsParser.titleAndValues"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTitleAndValues([NotNull] RResultsParser.TitleAndValuesContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="RResultsParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterExpression([NotNull] RResultsParser.ExpressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="RResultsParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitExpression([NotNull] RResultsParser.ExpressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="RResultsParser.term"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTerm([NotNull] RResultsParser.TermContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="RResultsParser.term"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTerm([NotNull] RResultsParser.TermContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="RResultsParser.vector"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterVector([NotNull] RResultsParser.VectorContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="RResultsParser.vector"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitVector([NotNull] RResultsParser.VectorContext context);
}
} // namespace AlriMex.R
