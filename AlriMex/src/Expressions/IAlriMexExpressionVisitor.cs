using System;

namespace AlriMex.Expressions {
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;

/// <summary>
/// This interface defines a complete generic visitor for a parse tree produced
/// by <see cref="AlriMexExpressionParser"/>.
/// </summary>
/// <typeparam name="Result">
/// The return type of the visit operation. Use <see cref="AbstractParseTreeVisitor{Result}"/> for operations with no return type.
/// </typeparam>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
[System.CLSCompliant(false)]
public interface IAlriMexExpressionVisitor<Result> : IParseTreeVisitor<Result> {
	/// <summary>
	/// Visit a parse tree produced by <see cref="AlriMexExpressionParser.r"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitR([NotNull] AlriMexExpressionParser.RContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="AlriMexExpressionParser.expr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitExpr([NotNull] AlriMexExpressionParser.ExprContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="AlriMexExpressionParser.andexpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitAndexpr([NotNull] AlriMexExpressionParser.AndexprContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="AlriMexExpressionParser.notexpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitNotexpr([NotNull] AlriMexExpressionParser.NotexprContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="AlriMexExpressionParser.relexpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitRelexpr([NotNull] AlriMexExpressionParser.RelexprContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="AlriMexExpressionParser.numexpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitNumexpr([NotNull] AlriMexExpressionParser.NumexprContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="AlriMexExpressionParser.mulexpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitMulexpr([NotNull] AlriMexExpressionParser.MulexprContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="AlriMexExpressionParser.negexpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitNegexpr([NotNull] AlriMexExpressionParser.NegexprContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="AlriMexExpressionParser.powexpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitPowexpr([NotNull] AlriMexExpressionParser.PowexprContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="AlriMexExpressionParser.signedfactorial"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSignedfactorial([NotNull] AlriMexExpressionParser.SignedfactorialContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="AlriMexExpressionParser.factorial"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitFactorial([NotNull] AlriMexExpressionParser.FactorialContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="AlriMexExpressionParser.term"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitTerm([NotNull] AlriMexExpressionParser.TermContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="AlriMexExpressionParser.function"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitFunction([NotNull] AlriMexExpressionParser.FunctionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="AlriMexExpressionParser.argumentlist"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitArgumentlist([NotNull] AlriMexExpressionParser.ArgumentlistContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="AlriMexExpressionParser.arg"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitArg([NotNull] AlriMexExpressionParser.ArgContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="AlriMexExpressionParser.constant"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitConstant([NotNull] AlriMexExpressionParser.ConstantContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="AlriMexExpressionParser.relop"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitRelop([NotNull] AlriMexExpressionParser.RelopContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="AlriMexExpressionParser.addop"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitAddop([NotNull] AlriMexExpressionParser.AddopContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="AlriMexExpressionParser.mulop"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitMulop([NotNull] AlriMexExpressionParser.MulopContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="AlriMexExpressionParser.explicitParameterName"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitExplicitParameterName([NotNull] AlriMexExpressionParser.ExplicitParameterNameContext context);
}
} // namespace AlriMex.Expressions
