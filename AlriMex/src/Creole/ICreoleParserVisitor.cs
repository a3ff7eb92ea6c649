using System.CodeDom.Compiler;

namespace AlriMex.Creole;
using Antlr4.Runtime.Misc;

/// <summary>
/// This interface defines a complete generic visitor for a parse tree produced
/// by <see cref="CreoleParser"/>.
/// </summary>
/// <typeparam name="Result">The return type of the visit operation.</typeparam>
[GeneratedCode("ANTLR", "4.6.6")]
[System.CLSCompliant(false)]
public interface ICreoleParserVisitor<Result> : Antlr4.Runtime.Tree.IParseTreeVisitor<Result>
{
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.formatting"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitFormatting([NotNull] CreoleParser.FormattingContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.block"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitBlock([NotNull] CreoleParser.BlockContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.lineBreak"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitLineBreak([NotNull] CreoleParser.LineBreakContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.include"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitInclude([NotNull] CreoleParser.IncludeContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.paragraph"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitParagraph([NotNull] CreoleParser.ParagraphContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.report"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitReport([NotNull] CreoleParser.ReportContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.table"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitTable([NotNull] CreoleParser.TableContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.tableDetail"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitTableDetail([NotNull] CreoleParser.TableDetailContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.tableHeader"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitTableHeader([NotNull] CreoleParser.TableHeaderContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.tableRow"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitTableRow([NotNull] CreoleParser.TableRowContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.simpleSubstitution"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitSimpleSubstitution([NotNull] CreoleParser.SimpleSubstitutionContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.compoundSubstitution"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitCompoundSubstitution([NotNull] CreoleParser.CompoundSubstitutionContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.significantText"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitSignificantText([NotNull] CreoleParser.SignificantTextContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.hexEntityBody"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitHexEntityBody([NotNull] CreoleParser.HexEntityBodyContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.decimalEntityBody"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitDecimalEntityBody([NotNull] CreoleParser.DecimalEntityBodyContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.namedEntityBody"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitNamedEntityBody([NotNull] CreoleParser.NamedEntityBodyContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.document"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitDocument([NotNull] CreoleParser.DocumentContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.element"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitElement([NotNull] CreoleParser.ElementContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.attributes"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitAttributes([NotNull] CreoleParser.AttributesContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.attribute"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitAttribute([NotNull] CreoleParser.AttributeContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.content"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitContent([NotNull] CreoleParser.ContentContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.inlineContent"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitInlineContent([NotNull] CreoleParser.InlineContentContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.substitution"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitSubstitution([NotNull] CreoleParser.SubstitutionContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.chardata"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitChardata([NotNull] CreoleParser.ChardataContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.entity"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitEntity([NotNull] CreoleParser.EntityContext context);
    /// <summary>
    /// Visit a parse tree produced by <see cref="CreoleParser.entityBody"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    Result VisitEntityBody([NotNull] CreoleParser.EntityBodyContext context);
}
