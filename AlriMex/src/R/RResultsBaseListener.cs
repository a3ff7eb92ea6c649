using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using IToken = Antlr4.Runtime.IToken;
using NotNullAttribute = Antlr4.Runtime.Misc.NotNullAttribute;

namespace AlriMex.R;

/// <summary>
/// This class provides an empty implementation of <see cref="IRResultsListener"/>,
/// which can be extended to create a listener which only needs to handle a subset
/// of the available methods.
/// </summary>
[GeneratedCode("ANTLR", "4.6.6")]
[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
[CLSCompliant(false)]
public partial class RResultsBaseListener : IRResultsListener
{
    /// <summary>
    /// Enter a parse tree produced by <see cref="RResultsParser.CompileUnit"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterCompileUnit([NotNull] RResultsParser.CompileUnitContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="RResultsParser.CompileUnit"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitCompileUnit([NotNull] RResultsParser.CompileUnitContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="RResultsParser.Stanza"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterStanza([NotNull] RResultsParser.StanzaContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="RResultsParser.Stanza"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitStanza([NotNull] RResultsParser.StanzaContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="RResultsParser.NameAndData"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterNameAndData([NotNull] RResultsParser.NameAndDataContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="RResultsParser.NameAndData"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitNameAndData([NotNull] RResultsParser.NameAndDataContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="RResultsParser.Charts"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterCharts([NotNull] RResultsParser.ChartsContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="RResultsParser.Charts"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitCharts([NotNull] RResultsParser.ChartsContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="RResultsParser.ChartRow"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterChartRow([NotNull] RResultsParser.ChartRowContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="RResultsParser.ChartRow"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitChartRow([NotNull] RResultsParser.ChartRowContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="RResultsParser.Path"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterPath([NotNull] RResultsParser.PathContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="RResultsParser.Path"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitPath([NotNull] RResultsParser.PathContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="RResultsParser.NameAndValues"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterNameAndValues([NotNull] RResultsParser.NameAndValuesContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="RResultsParser.NameAndValues"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitNameAndValues([NotNull] RResultsParser.NameAndValuesContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="RResultsParser.DataAndValues"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterDataAndValues([NotNull] RResultsParser.DataAndValuesContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="RResultsParser.DataAndValues"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitDataAndValues([NotNull] RResultsParser.DataAndValuesContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="RResultsParser.TitleAndValues"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterTitleAndValues([NotNull] RResultsParser.TitleAndValuesContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="RResultsParser.TitleAndValues"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitTitleAndValues([NotNull] RResultsParser.TitleAndValuesContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="RResultsParser.Expression"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterExpression([NotNull] RResultsParser.ExpressionContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="RResultsParser.Expression"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitExpression([NotNull] RResultsParser.ExpressionContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="RResultsParser.Term"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterTerm([NotNull] RResultsParser.TermContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="RResultsParser.Term"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitTerm([NotNull] RResultsParser.TermContext context)
    {
    }
    /// <summary>
    /// Enter a parse tree produced by <see cref="RResultsParser.Vector"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterVector([NotNull] RResultsParser.VectorContext context)
    {
    }
    /// <summary>
    /// Exit a parse tree produced by <see cref="RResultsParser.Vector"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitVector([NotNull] RResultsParser.VectorContext context)
    {
    }

    /// <inheritdoc/>
    /// <para>The default implementation does nothing.</para>
    public virtual void EnterEveryRule([NotNull] ParserRuleContext context)
    {
    }
    /// <inheritdoc/>
    /// <para>The default implementation does nothing.</para>
    public virtual void ExitEveryRule([NotNull] ParserRuleContext context)
    {
    }
    /// <inheritdoc/>
    /// <para>The default implementation does nothing.</para>
    public virtual void VisitTerminal([NotNull] ITerminalNode node)
    {
    }
    /// <inheritdoc/>
    /// <para>The default implementation does nothing.</para>
    public virtual void VisitErrorNode([NotNull] IErrorNode node)
    {
    }
}
