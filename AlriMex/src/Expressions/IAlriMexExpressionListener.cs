using System;

namespace AlriMex.Expressions {
using Antlr4.Runtime.Misc;
using IParseTreeListener = Antlr4.Runtime.Tree.IParseTreeListener;

/// <summary>
/// This interface defines a complete listener for a parse tree produced by
/// <see cref="AlriMexExpressionParser"/>.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
[System.CLSCompliant(false)]
public interface IAlriMexExpressionListener : IParseTreeListener {
	/// <summary>
	/// Enter a parse tree produced by <see cref="AlriMexExpressionParser.r"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterR([NotNull] AlriMexExpressionParser.RContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="AlriMexExpressionParser.r"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitR([NotNull] AlriMexExpressionParser.RContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="AlriMexExpressionParser.expr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterExpr([NotNull] AlriMexExpressionParser.ExprContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="AlriMexExpressionParser.expr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitExpr([NotNull] AlriMexExpressionParser.ExprContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="AlriMexExpressionParser.andexpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAndexpr([NotNull] AlriMexExpressionParser.AndexprContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="AlriMexExpressionParser.andexpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAndexpr([NotNull] AlriMexExpressionParser.AndexprContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="AlriMexExpressionParser.notexpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterNotexpr([NotNull] AlriMexExpressionParser.NotexprContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="AlriMexExpressionParser.notexpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitNotexpr([NotNull] AlriMexExpressionParser.NotexprContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="AlriMexExpressionParser.relexpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRelexpr([NotNull] AlriMexExpressionParser.RelexprContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="AlriMexExpressionParser.relexpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRelexpr([NotNull] AlriMexExpressionParser.RelexprContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="AlriMexExpressionParser.numexpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterNumexpr([NotNull] AlriMexExpressionParser.NumexprContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="AlriMexExpressionParser.numexpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitNumexpr([NotNull] AlriMexExpressionParser.NumexprContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="AlriMexExpressionParser.mulexpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterMulexpr([NotNull] AlriMexExpressionParser.MulexprContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="AlriMexExpressionParser.mulexpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitMulexpr([NotNull] AlriMexExpressionParser.MulexprContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="AlriMexExpressionParser.negexpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterNegexpr([NotNull] AlriMexExpressionParser.NegexprContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="AlriMexExpressionParser.negexpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitNegexpr([NotNull] AlriMexExpressionParser.NegexprContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="AlriMexExpressionParser.powexpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterPowexpr([NotNull] AlriMexExpressionParser.PowexprContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="AlriMexExpressionParser.powexpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitPowexpr([NotNull] AlriMexExpressionParser.PowexprContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="AlriMexExpressionParser.signedfactorial"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSignedfactorial([NotNull] AlriMexExpressionParser.SignedfactorialContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="AlriMexExpressionParser.signedfactorial"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSignedfactorial([NotNull] AlriMexExpressionParser.SignedfactorialContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="AlriMexExpressionParser.factorial"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFactorial([NotNull] AlriMexExpressionParser.FactorialContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="AlriMexExpressionParser.factorial"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFactorial([NotNull] AlriMexExpressionParser.FactorialContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="AlriMexExpressionParser.term"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTerm([NotNull] AlriMexExpressionParser.TermContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="AlriMexExpressionParser.term"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTerm([NotNull] AlriMexExpressionParser.TermContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="AlriMexExpressionParser.function"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFunction([NotNull] AlriMexExpressionParser.FunctionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="AlriMexExpressionParser.function"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFunction([NotNull] AlriMexExpressionParser.FunctionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="AlriMexExpressionParser.argumentlist"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterArgumentlist([NotNull] AlriMexExpressionParser.ArgumentlistContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="AlriMexExpressionParser.argumentlist"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitArgumentlist([NotNull] AlriMexExpressionParser.ArgumentlistContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="AlriMexExpressionParser.arg"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterArg([NotNull] AlriMexExpressionParser.ArgContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="AlriMexExpressionParser.arg"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitArg([NotNull] AlriMexExpressionParser.ArgContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="AlriMexExpressionParser.constant"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterConstant([NotNull] AlriMexExpressionParser.ConstantContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="AlriMexExpressionParser.constant"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitConstant([NotNull] AlriMexExpressionParser.ConstantContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="AlriMexExpressionParser.relop"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRelop([NotNull] AlriMexExpressionParser.RelopContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="AlriMexExpressionParser.relop"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRelop([NotNull] AlriMexExpressionParser.RelopContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="AlriMexExpressionParser.addop"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAddop([NotNull] AlriMexExpressionParser.AddopContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="AlriMexExpressionParser.addop"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAddop([NotNull] AlriMexExpressionParser.AddopContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="AlriMexExpressionParser.mulop"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterMulop([NotNull] AlriMexExpressionParser.MulopContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="AlriMexExpressionParser.mulop"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitMulop([NotNull] AlriMexExpressionParser.MulopContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="AlriMexExpressionParser.explicitParameterName"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterExplicitParameterName([NotNull] AlriMexExpressionParser.ExplicitParameterNameContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="AlriMexExpressionParser.explicitParameterName"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitExplicitParameterName([NotNull] AlriMexExpressionParser.ExplicitParameterNameContext context);
}
} // namespace AlriMex.Expressions
