namespace AlriMex.CsvParser {
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;

/// <summary>
/// This interface defines a complete generic visitor for a parse tree produced
/// by <see cref="CsvParser"/>.
/// </summary>
/// <typeparam name="Result">
/// The return type of the visit operation. Use <see cref="AbstractParseTreeVisitor{Result}"/> for operations with no return type.
/// </typeparam>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
[System.CLSCompliant(false)]
public interface ICsvVisitor<Result> : IParseTreeVisitor<Result> {
	/// <summary>
	/// Visit a parse tree produced by <see cref="CsvParser.file"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitFile([NotNull] CsvParser.FileContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="CsvParser.row"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitRow([NotNull] CsvParser.RowContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="CsvParser.rowSeparator"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitRowSeparator([NotNull] CsvParser.RowSeparatorContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="CsvParser.field"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitField([NotNull] CsvParser.FieldContext context);
}
} // namespace AlriMex.CsvParser
