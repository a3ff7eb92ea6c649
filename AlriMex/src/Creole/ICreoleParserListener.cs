using Antlr4.Runtime.Misc;
using IParseTreeListener = Antlr4.Runtime.Tree.IParseTreeListener;

namespace AlriMex.Creole;
/// <summary>
/// This interface defines a complete listener for a parse tree produced by
/// <see cref="CreoleParser"/>.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
[System.CLSCompliant(false)]
public interface ICreoleParserListener : IParseTreeListener
{
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.formatting"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterFormatting([NotNull] CreoleParser.FormattingContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.formatting"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitFormatting([NotNull] CreoleParser.FormattingContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.block"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterBlock([NotNull] CreoleParser.BlockContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.block"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitBlock([NotNull] CreoleParser.BlockContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.lineBreak"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterLineBreak([NotNull] CreoleParser.LineBreakContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.lineBreak"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitLineBreak([NotNull] CreoleParser.LineBreakContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.include"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterInclude([NotNull] CreoleParser.IncludeContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.include"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitInclude([NotNull] CreoleParser.IncludeContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.paragraph"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterParagraph([NotNull] CreoleParser.ParagraphContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.paragraph"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitParagraph([NotNull] CreoleParser.ParagraphContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.report"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterReport([NotNull] CreoleParser.ReportContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.report"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitReport([NotNull] CreoleParser.ReportContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.table"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterTable([NotNull] CreoleParser.TableContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.table"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitTable([NotNull] CreoleParser.TableContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.tableDetail"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterTableDetail([NotNull] CreoleParser.TableDetailContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.tableDetail"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitTableDetail([NotNull] CreoleParser.TableDetailContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.tableHeader"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterTableHeader([NotNull] CreoleParser.TableHeaderContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.tableHeader"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitTableHeader([NotNull] CreoleParser.TableHeaderContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.tableRow"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterTableRow([NotNull] CreoleParser.TableRowContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.tableRow"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitTableRow([NotNull] CreoleParser.TableRowContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.simpleSubstitution"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterSimpleSubstitution([NotNull] CreoleParser.SimpleSubstitutionContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.simpleSubstitution"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitSimpleSubstitution([NotNull] CreoleParser.SimpleSubstitutionContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.compoundSubstitution"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterCompoundSubstitution([NotNull] CreoleParser.CompoundSubstitutionContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.compoundSubstitution"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitCompoundSubstitution([NotNull] CreoleParser.CompoundSubstitutionContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.significantText"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterSignificantText([NotNull] CreoleParser.SignificantTextContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.significantText"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitSignificantText([NotNull] CreoleParser.SignificantTextContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.hexEntityBody"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterHexEntityBody([NotNull] CreoleParser.HexEntityBodyContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.hexEntityBody"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitHexEntityBody([NotNull] CreoleParser.HexEntityBodyContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.decimalEntityBody"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterDecimalEntityBody([NotNull] CreoleParser.DecimalEntityBodyContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.decimalEntityBody"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitDecimalEntityBody([NotNull] CreoleParser.DecimalEntityBodyContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.namedEntityBody"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterNamedEntityBody([NotNull] CreoleParser.NamedEntityBodyContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.namedEntityBody"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitNamedEntityBody([NotNull] CreoleParser.NamedEntityBodyContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.document"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterDocument([NotNull] CreoleParser.DocumentContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.document"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitDocument([NotNull] CreoleParser.DocumentContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.element"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterElement([NotNull] CreoleParser.ElementContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.element"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitElement([NotNull] CreoleParser.ElementContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.attributes"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterAttributes([NotNull] CreoleParser.AttributesContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.attributes"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitAttributes([NotNull] CreoleParser.AttributesContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.attribute"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterAttribute([NotNull] CreoleParser.AttributeContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.attribute"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitAttribute([NotNull] CreoleParser.AttributeContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.content"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterContent([NotNull] CreoleParser.ContentContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.content"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitContent([NotNull] CreoleParser.ContentContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.inlineContent"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterInlineContent([NotNull] CreoleParser.InlineContentContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.inlineContent"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitInlineContent([NotNull] CreoleParser.InlineContentContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.substitution"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterSubstitution([NotNull] CreoleParser.SubstitutionContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.substitution"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitSubstitution([NotNull] CreoleParser.SubstitutionContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.chardata"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterChardata([NotNull] CreoleParser.ChardataContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.chardata"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitChardata([NotNull] CreoleParser.ChardataContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.entity"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterEntity([NotNull] CreoleParser.EntityContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.entity"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitEntity([NotNull] CreoleParser.EntityContext context);
    /// <summary>
    /// Enter a parse tree produced by <see cref="CreoleParser.entityBody"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void EnterEntityBody([NotNull] CreoleParser.EntityBodyContext context);
    /// <summary>
    /// Exit a parse tree produced by <see cref="CreoleParser.entityBody"/>.
    /// </summary>
    /// <param name="context">The parse tree.</param>
    void ExitEntityBody([NotNull] CreoleParser.EntityBodyContext context);
}
