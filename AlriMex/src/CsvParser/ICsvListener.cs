namespace AlriMex.CsvParser {
using Antlr4.Runtime.Misc;
using IParseTreeListener = Antlr4.Runtime.Tree.IParseTreeListener;

/// <summary>
/// This interface defines a complete listener for a parse tree produced by
/// <see cref="CsvParser"/>.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
[System.CLSCompliant(false)]
public interface ICsvListener : IParseTreeListener {
	/// <summary>
	/// Enter a parse tree produced by <see cref="CsvParser.file"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFile([NotNull] CsvParser.FileContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="CsvParser.file"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFile([NotNull] CsvParser.FileContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="CsvParser.row"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRow([NotNull] CsvParser.RowContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="CsvParser.row"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRow([NotNull] CsvParser.RowContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="CsvParser.rowSeparator"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRowSeparator([NotNull] CsvParser.RowSeparatorContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="CsvParser.rowSeparator"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRowSeparator([NotNull] CsvParser.RowSeparatorContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="CsvParser.field"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterField([NotNull] CsvParser.FieldContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="CsvParser.field"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitField([NotNull] CsvParser.FieldContext context);
}
} // namespace AlriMex.CsvParser
