using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using static AlriMex.R.RResultsParser;
using IToken = Antlr4.Runtime.IToken;
using NotNullAttribute = Antlr4.Runtime.Misc.NotNullAttribute;

namespace AlriMex.R;

/// <summary>
/// This class provides an empty implementation of <see cref="IRResultsVisitor{Result}"/>, which can be extended to create a visitor which only needs to handle a subset of the available methods.
/// </summary>
/// <typeparam name="Result">The return type of the visit operation. Use <see cref="object"/> for methods with no return value.</typeparam>
[GeneratedCode("ANTLR", "4.6.6")]
[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
[CLSCompliant(false)]
public partial class RResultsBaseVisitor<Result> : AbstractParseTreeVisitor<Result>, IRResultsVisitor<Result>
{
    /// <summary>
    /// Visit a parse tree produced by <see cref="CompileUnit"/>.
    /// <para>
    /// The default implementation returns the result of calling <see cref="AbstractParseTreeVisitor{T}.VisitChildren"/>
    /// on <paramref name="context"/>.
    /// </para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    public virtual Result VisitCompileUnit([NotNull] RResultsParser.CompileUnitContext context) { return VisitChildren(context); }
    /// <summary>
    /// Visit a parse tree produced by <see cref="Stanza"/>.
    /// <para>
    /// The default implementation returns the result of calling <see cref="AbstractParseTreeVisitor{T}.VisitChildren"/>
    /// on <paramref name="context"/>.
    /// </para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    public virtual Result VisitStanza([NotNull] RResultsParser.StanzaContext context) { return VisitChildren(context); }
    /// <summary>
    /// Visit a parse tree produced by <see cref="NameAndData"/>.
    /// <para>
    /// The default implementation returns the result of calling <see cref="AbstractParseTreeVisitor{T}.VisitChildren"/>
    /// on <paramref name="context"/>.
    /// </para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    public virtual Result VisitNameAndData([NotNull] RResultsParser.NameAndDataContext context) { return VisitChildren(context); }
    /// <summary>
    /// Visit a parse tree produced by <see cref="Charts"/>.
    /// <para>
    /// The default implementation returns the result of calling <see cref="AbstractParseTreeVisitor{T}.VisitChildren"/>
    /// on <paramref name="context"/>.
    /// </para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    public virtual Result VisitCharts([NotNull] RResultsParser.ChartsContext context) { return VisitChildren(context); }
    /// <summary>
    /// Visit a parse tree produced by <see cref="ChartRow"/>.
    /// <para>
    /// The default implementation returns the result of calling <see cref="AbstractParseTreeVisitor{T}.VisitChildren"/>
    /// on <paramref name="context"/>.
    /// </para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    public virtual Result VisitChartRow([NotNull] RResultsParser.ChartRowContext context) { return VisitChildren(context); }
    /// <summary>
    /// Visit a parse tree produced by <see cref="Path"/>.
    /// <para>
    /// The default implementation returns the result of calling <see cref="AbstractParseTreeVisitor{T}.VisitChildren"/>
    /// on <paramref name="context"/>.
    /// </para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    public virtual Result VisitPath([NotNull] RResultsParser.PathContext context) { return VisitChildren(context); }
    /// <summary>
    /// Visit a parse tree produced by <see cref="NameAndValues"/>.
    /// <para>
    /// The default implementation returns the result of calling <see cref="AbstractParseTreeVisitor{T}.VisitChildren"/>
    /// on <paramref name="context"/>.
    /// </para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    public virtual Result VisitNameAndValues([NotNull] RResultsParser.NameAndValuesContext context) { return VisitChildren(context); }
    /// <summary>
    /// Visit a parse tree produced by <see cref="DataAndValues"/>.
    /// <para>
    /// The default implementation returns the result of calling <see cref="AbstractParseTreeVisitor{T}.VisitChildren"/>
    /// on <paramref name="context"/>.
    /// </para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    public virtual Result VisitDataAndValues([NotNull] RResultsParser.DataAndValuesContext context) { return VisitChildren(context); }
    /// <summary>
    /// Visit a parse tree produced by <see cref="TitleAndValues"/>.
    /// <para>
    /// The default implementation returns the result of calling <see cref="AbstractParseTreeVisitor{T}.VisitChildren"/>
    /// on <paramref name="context"/>.
    /// </para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    public virtual Result VisitTitleAndValues([NotNull] RResultsParser.TitleAndValuesContext context) { return VisitChildren(context); }
    /// <summary>
    /// Visit a parse tree produced by <see cref="Expression"/>.
    /// <para>
    /// The default implementation returns the result of calling <see cref="AbstractParseTreeVisitor{T}.VisitChildren"/>
    /// on <paramref name="context"/>.
    /// </para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    public virtual Result VisitExpression([NotNull] RResultsParser.ExpressionContext context) { return VisitChildren(context); }
    /// <summary>
    /// Visit a parse tree produced by <see cref="Term"/>.
    /// <para>
    /// The default implementation returns the result of calling <see cref="AbstractParseTreeVisitor{T}.VisitChildren"/>
    /// on <paramref name="context"/>.
    /// </para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    public virtual Result VisitTerm([NotNull] RResultsParser.TermContext context) { return VisitChildren(context); }
    /// <summary>
    /// Visit a parse tree produced by <see cref="Vector"/>.
    /// <para>
    /// The default implementation returns the result of calling <see cref="AbstractParseTreeVisitor{T}.VisitChildren"/>
    /// on <paramref name="context"/>.
    /// </para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    /// <return>The visitor result.</return>
    public virtual Result VisitVector([NotNull] RResultsParser.VectorContext context) { return VisitChildren(context); }
}
