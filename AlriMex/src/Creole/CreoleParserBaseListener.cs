using System;
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;

namespace AlriMex.Creole;

[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
[System.CLSCompliant(false)]
public class CreoleParserBaseListener : ICreoleParserListener {
    public virtual void EnterFormatting([NotNull] CreoleParser.FormattingContext context) { }
    public virtual void ExitFormatting([NotNull] CreoleParser.FormattingContext context) { }
    public virtual void EnterBlock([NotNull] CreoleParser.BlockContext context) { }
    public virtual void ExitBlock([NotNull] CreoleParser.BlockContext context) { }
    public virtual void EnterLineBreak([NotNull] CreoleParser.LineBreakContext context) { }
    public virtual void ExitLineBreak([NotNull] CreoleParser.LineBreakContext context) { }
    public virtual void EnterInclude([NotNull] CreoleParser.IncludeContext context) { }
    public virtual void ExitInclude([NotNull] CreoleParser.IncludeContext context) { }
    public virtual void EnterParagraph([NotNull] CreoleParser.ParagraphContext context) { }
    public virtual void ExitParagraph([NotNull] CreoleParser.ParagraphContext context) { }
    public virtual void EnterReport([NotNull] CreoleParser.ReportContext context) { }
    public virtual void ExitReport([NotNull] CreoleParser.ReportContext context) { }
    public virtual void EnterTable([NotNull] CreoleParser.TableContext context) { }
    public virtual void ExitTable([NotNull] CreoleParser.TableContext context) { }
    public virtual void EnterTableDetail([NotNull] CreoleParser.TableDetailContext context) { }
    public virtual void ExitTableDetail([NotNull] CreoleParser.TableDetailContext context) { }
    public virtual void EnterTableHeader([NotNull] CreoleParser.TableHeaderContext context) { }
    public virtual void ExitTableHeader([NotNull] CreoleParser.TableHeaderContext context) { }
    public virtual void EnterTableRow([NotNull] CreoleParser.TableRowContext context) { }
    public virtual void ExitTableRow([NotNull] CreoleParser.TableRowContext context) { }
    public virtual void EnterSimpleSubstitution([NotNull] CreoleParser.SimpleSubstitutionContext context) { }
    public virtual void ExitSimpleSubstitution([NotNull] CreoleParser.SimpleSubstitutionContext context) { }
    public virtual void EnterCompoundSubstitution([NotNull] CreoleParser.CompoundSubstitutionContext context) { }
    public virtual void ExitCompoundSubstitution([NotNull] CreoleParser.CompoundSubstitutionContext context) { }
    public virtual void EnterSignificantText([NotNull] CreoleParser.SignificantTextContext context) { }
    public virtual void ExitSignificantText([NotNull] CreoleParser.SignificantTextContext context) { }
    public virtual void EnterHexEntityBody([NotNull] CreoleParser.HexEntityBodyContext context) { }
    public virtual void ExitHexEntityBody([NotNull] CreoleParser.HexEntityBodyContext context) { }
    public virtual void EnterDecimalEntityBody([NotNull] CreoleParser.DecimalEntityBodyContext context) { }
    public virtual void ExitDecimalEntityBody([NotNull] CreoleParser.DecimalEntityBodyContext context) { }
    public virtual void EnterNamedEntityBody([NotNull] CreoleParser.NamedEntityBodyContext context) { }
    public virtual void ExitNamedEntityBody([NotNull] CreoleParser.NamedEntityBodyContext context) { }
    public virtual void EnterDocument([NotNull] CreoleParser.DocumentContext context) { }
    public virtual void ExitDocument([NotNull] CreoleParser.DocumentContext context) { }
    public virtual void EnterElement([NotNull] CreoleParser.ElementContext context) { }
    public virtual void ExitElement([NotNull] CreoleParser.ElementContext context) { }
    public virtual void EnterAttributes([NotNull] CreoleParser.AttributesContext context) { }
    public virtual void ExitAttributes([NotNull] CreoleParser.AttributesContext context) { }
    public virtual void EnterAttribute([NotNull] CreoleParser.AttributeContext context) { }
    public virtual void ExitAttribute([NotNull] CreoleParser.AttributeContext context) { }
    public virtual void EnterContent([NotNull] CreoleParser.ContentContext context) { }
    public virtual void ExitContent([NotNull] CreoleParser.ContentContext context) { }
    public virtual void EnterInlineContent([NotNull] CreoleParser.InlineContentContext context) { }
    public virtual void ExitInlineContent([NotNull] CreoleParser.InlineContentContext context) { }
    public virtual void EnterSubstitution([NotNull] CreoleParser.SubstitutionContext context) { }
    public virtual void ExitSubstitution([NotNull] CreoleParser.SubstitutionContext context) { }
    public virtual void EnterChardata([NotNull] CreoleParser.ChardataContext context) { }
    public virtual void ExitChardata([NotNull] CreoleParser.ChardataContext context) { }
    public virtual void EnterEntity([NotNull] CreoleParser.EntityContext context) { }
    public virtual void ExitEntity([NotNull] CreoleParser.EntityContext context) { }
    public virtual void EnterEntityBody([NotNull] CreoleParser.EntityBodyContext context) { }
    public virtual void ExitEntityBody([NotNull] CreoleParser.EntityBodyContext context) { }
    public virtual void EnterEveryRule([NotNull] ParserRuleContext context) { }
    public virtual void ExitEveryRule([NotNull] ParserRuleContext context) { }
    public virtual void VisitTerminal([NotNull] ITerminalNode node) { }
    public virtual void VisitErrorNode([NotNull] IErrorNode node) { }
}
