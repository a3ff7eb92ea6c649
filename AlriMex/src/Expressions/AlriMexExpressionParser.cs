namespace AlriMex.Expressions {
using System;
using System.Text.RegularExpressions;
using Antlr4.Runtime;
using Antlr4.Runtime.Atn;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using DFA = Antlr4.Runtime.Dfa.DFA;

[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
[System.CLSCompliant(false)]
public class AlriMexExpressionParser : Parser {
	public const int
		INTEGER=1, FLOAT=2, AND=3, EE=4, EQ=5, FALSE=6, GE=7, GETS=8, GT=9, LE=10, 
		LT=11, MOD=12, NE=13, NOT=14, OR=15, PI=16, TRUE=17, IDENTIFIER=18, BACKSLASH=19, 
		CARET=20, COMMA=21, SEMICOLON=22, DOUBLEAMPERSAND=23, DOUBLEBAR=24, EXCLAIM=25, 
		LPAREN=26, MINUS=27, PLUS=28, RPAREN=29, SLASH=30, STARSTAR=31, STAR=32, STRING=33, 
		WS=34, ERRORCHAR=35;
	public const int
		RULE_r = 0, RULE_expr = 1, RULE_andexpr = 2, RULE_notexpr = 3, RULE_relexpr = 4, 
		RULE_numexpr = 5, RULE_mulexpr = 6, RULE_negexpr = 7, RULE_powexpr = 8, 
		RULE_signedfactorial = 9, RULE_factorial = 10, RULE_term = 11, RULE_function = 12, 
		RULE_argumentlist = 13, RULE_arg = 14, RULE_constant = 15, RULE_relop = 16, 
		RULE_addop = 17, RULE_mulop = 18, RULE_explicitParameterName = 19;

	public class RContext : ParserRuleContext {
		public INode node;
		public ExprContext _expr;
		public ExprContext expr() {
			return GetRuleContext<ExprContext>(0);
		}
		public ITerminalNode Eof() { return GetToken(AlriMexExpressionParser.Eof, 0); }
		public ITerminalNode EQ() { return GetToken(AlriMexExpressionParser.EQ, 0); }
		public RContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_r; } }
		public override void EnterRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.EnterR(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.ExitR(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IAlriMexExpressionVisitor<TResult> typedVisitor = visitor as IAlriMexExpressionVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitR(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public RContext r() {
		RContext _localctx = new RContext(_ctx, State);
		EnterRule(_localctx, 0, RULE_r);
		int _la;
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 41;
			_errHandler.Sync(this);
			_la = _input.La(1);
			if (_la==EQ) {
				{
				State = 40;
				Match(EQ);
				}
			}

			State = 43;
			_localctx._expr = expr(0);
			_localctx.node =  _localctx._expr.node;
			State = 45;
			Match(Eof);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class ExprContext : ParserRuleContext {
		public INode node;
		public ExprContext lhs;
		public AndexprContext _andexpr;
		public IToken op;
		public AndexprContext rhs;
		public ExprContext expr() {
			return GetRuleContext<ExprContext>(0);
		}
		public AndexprContext andexpr() {
			return GetRuleContext<AndexprContext>(0);
		}
		public ITerminalNode OR() { return GetToken(AlriMexExpressionParser.OR, 0); }
		public ITerminalNode DOUBLEBAR() { return GetToken(AlriMexExpressionParser.DOUBLEBAR, 0); }
		public ExprContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_expr; } }
		public override void EnterRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.EnterExpr(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.ExitExpr(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IAlriMexExpressionVisitor<TResult> typedVisitor = visitor as IAlriMexExpressionVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitExpr(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public ExprContext expr() {
		return expr(0);
	}

	private ExprContext expr(int _p) {
		ParserRuleContext _parentctx = _ctx;
		int _parentState = State;
		ExprContext _localctx = new ExprContext(_ctx, _parentState);
		ExprContext _prevctx = _localctx;
		int _startState = 2;
		EnterRecursionRule(_localctx, 2, RULE_expr, _p);
		int _la;
		try {
			int _alt;
			EnterOuterAlt(_localctx, 1);
			{
			{
			State = 48;
			_localctx._andexpr = andexpr(0);
			_localctx.node =  _localctx._andexpr.node;
			}
			_ctx.stop = _input.Lt(-1);
			State = 58;
			_errHandler.Sync(this);
			_alt = Interpreter.AdaptivePredict(_input,1,_ctx);
			while ( _alt!=2 && _alt!=global::Antlr4.Runtime.Atn.ATN.InvalidAltNumber ) {
				if ( _alt==1 ) {
					if ( _parseListeners!=null )
						TriggerExitRuleEvent();
					_prevctx = _localctx;
					{
					{
					_localctx = new ExprContext(_parentctx, _parentState);
					_localctx.lhs = _prevctx;
					PushNewRecursionContext(_localctx, _startState, RULE_expr);
					State = 51;
					if (!(Precpred(_ctx, 2))) throw new FailedPredicateException(this, "Precpred(_ctx, 2)");
					State = 52;
					_localctx.op = _input.Lt(1);
					_la = _input.La(1);
					if ( !(_la==OR || _la==DOUBLEBAR) ) {
						_localctx.op = _errHandler.RecoverInline(this);
					}
					else {
						if ( _input.La(1)==TokenConstants.Eof ) matchedEOF = true;
						_errHandler.ReportMatch(this);
						Consume();
					}
					State = 53;
					_localctx.rhs = _localctx._andexpr = andexpr(0);
					_localctx.node =  new DyadicNode { Left = _localctx.lhs.node, Operator = DyadicOperator.Or, Right = _localctx.rhs.node };
					}
					} 
				}
				State = 60;
				_errHandler.Sync(this);
				_alt = Interpreter.AdaptivePredict(_input,1,_ctx);
			}
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			UnrollRecursionContexts(_parentctx);
		}
		return _localctx;
	}

	public class AndexprContext : ParserRuleContext {
		public INode node;
		public AndexprContext lhs;
		public NotexprContext _notexpr;
		public IToken op;
		public NotexprContext rhs;
		public AndexprContext andexpr() {
			return GetRuleContext<AndexprContext>(0);
		}
		public NotexprContext notexpr() {
			return GetRuleContext<NotexprContext>(0);
		}
		public ITerminalNode AND() { return GetToken(AlriMexExpressionParser.AND, 0); }
		public ITerminalNode DOUBLEAMPERSAND() { return GetToken(AlriMexExpressionParser.DOUBLEAMPERSAND, 0); }
		public AndexprContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_andexpr; } }
		public override void EnterRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.EnterAndexpr(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.ExitAndexpr(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IAlriMexExpressionVisitor<TResult> typedVisitor = visitor as IAlriMexExpressionVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitAndexpr(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public AndexprContext andexpr() {
		return andexpr(0);
	}

	private AndexprContext andexpr(int _p) {
		ParserRuleContext _parentctx = _ctx;
		int _parentState = State;
		AndexprContext _localctx = new AndexprContext(_ctx, _parentState);
		AndexprContext _prevctx = _localctx;
		int _startState = 4;
		EnterRecursionRule(_localctx, 4, RULE_andexpr, _p);
		int _la;
		try {
			int _alt;
			EnterOuterAlt(_localctx, 1);
			{
			{
			State = 62;
			_localctx._notexpr = notexpr();
			_localctx.node =  _localctx._notexpr.node;
			}
			_ctx.stop = _input.Lt(-1);
			State = 72;
			_errHandler.Sync(this);
			_alt = Interpreter.AdaptivePredict(_input,2,_ctx);
			while ( _alt!=2 && _alt!=global::Antlr4.Runtime.Atn.ATN.InvalidAltNumber ) {
				if ( _alt==1 ) {
					if ( _parseListeners!=null )
						TriggerExitRuleEvent();
					_prevctx = _localctx;
					{
					{
					_localctx = new AndexprContext(_parentctx, _parentState);
					_localctx.lhs = _prevctx;
					PushNewRecursionContext(_localctx, _startState, RULE_andexpr);
					State = 65;
					if (!(Precpred(_ctx, 2))) throw new FailedPredicateException(this, "Precpred(_ctx, 2)");
					State = 66;
					_localctx.op = _input.Lt(1);
					_la = _input.La(1);
					if ( !(_la==AND || _la==DOUBLEAMPERSAND) ) {
						_localctx.op = _errHandler.RecoverInline(this);
					}
					else {
						if ( _input.La(1)==TokenConstants.Eof ) matchedEOF = true;
						_errHandler.ReportMatch(this);
						Consume();
					}
					State = 67;
					_localctx.rhs = _localctx._notexpr = notexpr();
					_localctx.node =  new DyadicNode { Left = _localctx.lhs.node, Operator = DyadicOperator.And, Right = _localctx.rhs.node };
					}
					} 
				}
				State = 74;
				_errHandler.Sync(this);
				_alt = Interpreter.AdaptivePredict(_input,2,_ctx);
			}
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			UnrollRecursionContexts(_parentctx);
		}
		return _localctx;
	}

	public class NotexprContext : ParserRuleContext {
		public INode node;
		public NotexprContext rhs;
		public RelexprContext _relexpr;
		public ITerminalNode NOT() { return GetToken(AlriMexExpressionParser.NOT, 0); }
		public ITerminalNode EXCLAIM() { return GetToken(AlriMexExpressionParser.EXCLAIM, 0); }
		public NotexprContext notexpr() {
			return GetRuleContext<NotexprContext>(0);
		}
		public RelexprContext relexpr() {
			return GetRuleContext<RelexprContext>(0);
		}
		public NotexprContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_notexpr; } }
		public override void EnterRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.EnterNotexpr(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.ExitNotexpr(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IAlriMexExpressionVisitor<TResult> typedVisitor = visitor as IAlriMexExpressionVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitNotexpr(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public NotexprContext notexpr() {
		NotexprContext _localctx = new NotexprContext(_ctx, State);
		EnterRule(_localctx, 6, RULE_notexpr);
		int _la;
		try {
			State = 82;
			_errHandler.Sync(this);
			switch (_input.La(1)) {
			case NOT:
			case EXCLAIM:
				EnterOuterAlt(_localctx, 1);
				{
				State = 75;
				_la = _input.La(1);
				if ( !(_la==NOT || _la==EXCLAIM) ) {
				_errHandler.RecoverInline(this);
				}
				else {
					if ( _input.La(1)==TokenConstants.Eof ) matchedEOF = true;
					_errHandler.ReportMatch(this);
					Consume();
				}
				State = 76;
				_localctx.rhs = notexpr();
				_localctx.node =  new MonadicNode { Operator = MonadicOperator.Not, Node = _localctx.rhs.node };
				}
				break;
			case INTEGER:
			case FLOAT:
			case EE:
			case FALSE:
			case PI:
			case TRUE:
			case IDENTIFIER:
			case MINUS:
			case PLUS:
			case LPAREN:
			case STRING:
				EnterOuterAlt(_localctx, 2);
				{
				State = 79;
				_localctx._relexpr = relexpr();
				_localctx.node =  _localctx._relexpr.node;
				}
				break;
			default:
				throw new NoViableAltException(this);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class RelexprContext : ParserRuleContext {
		public INode node;
		public NumexprContext lhs;
		public RelopContext op;
		public NumexprContext rhs;
		public NumexprContext _numexpr;
		public NumexprContext[] numexpr() {
			return GetRuleContexts<NumexprContext>();
		}
		public NumexprContext numexpr(int i) {
			return GetRuleContext<NumexprContext>(i);
		}
		public RelopContext relop() {
			return GetRuleContext<RelopContext>(0);
		}
		public RelexprContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_relexpr; } }
		public override void EnterRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.EnterRelexpr(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.ExitRelexpr(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IAlriMexExpressionVisitor<TResult> typedVisitor = visitor as IAlriMexExpressionVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitRelexpr(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public RelexprContext relexpr() {
		RelexprContext _localctx = new RelexprContext(_ctx, State);
		EnterRule(_localctx, 8, RULE_relexpr);
		try {
			State = 92;
			_errHandler.Sync(this);
			switch ( Interpreter.AdaptivePredict(_input,4,_ctx) ) {
			case 1:
				EnterOuterAlt(_localctx, 1);
				{
				State = 84;
				_localctx.lhs = numexpr(0);
				State = 85;
				_localctx.op = relop();
				State = 86;
				_localctx.rhs = numexpr(0);
				_localctx.node =  new DyadicNode { Left = _localctx.lhs.node, Operator = _localctx.op.@operator, Right = _localctx.rhs.node };
				}
				break;
			case 2:
				EnterOuterAlt(_localctx, 2);
				{
				State = 89;
				_localctx._numexpr = numexpr(0);
				_localctx.node =  _localctx._numexpr.node;
				}
				break;
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class NumexprContext : ParserRuleContext {
		public INode node;
		public NumexprContext lhs;
		public MulexprContext _mulexpr;
		public AddopContext op;
		public MulexprContext rhs;
		public NumexprContext numexpr() {
			return GetRuleContext<NumexprContext>(0);
		}
		public AddopContext addop() {
			return GetRuleContext<AddopContext>(0);
		}
		public MulexprContext mulexpr() {
			return GetRuleContext<MulexprContext>(0);
		}
		public NumexprContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_numexpr; } }
		public override void EnterRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.EnterNumexpr(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.ExitNumexpr(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IAlriMexExpressionVisitor<TResult> typedVisitor = visitor as IAlriMexExpressionVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitNumexpr(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public NumexprContext numexpr() {
		return numexpr(0);
	}

	private NumexprContext numexpr(int _p) {
		ParserRuleContext _parentctx = _ctx;
		int _parentState = State;
		NumexprContext _localctx = new NumexprContext(_ctx, _parentState);
		NumexprContext _prevctx = _localctx;
		int _startState = 10;
		EnterRecursionRule(_localctx, 10, RULE_numexpr, _p);
		try {
			int _alt;
			EnterOuterAlt(_localctx, 1);
			{
			{
			State = 95;
			_localctx._mulexpr = mulexpr(0);
			_localctx.node =  _localctx._mulexpr.node;
			}
			_ctx.stop = _input.Lt(-1);
			State = 105;
			_errHandler.Sync(this);
			_alt = Interpreter.AdaptivePredict(_input,5,_ctx);
			while ( _alt!=2 && _alt!=global::Antlr4.Runtime.Atn.ATN.InvalidAltNumber ) {
				if ( _alt==1 ) {
					if ( _parseListeners!=null )
						TriggerExitRuleEvent();
					_prevctx = _localctx;
					{
					{
					_localctx = new NumexprContext(_parentctx, _parentState);
					_localctx.lhs = _prevctx;
					PushNewRecursionContext(_localctx, _startState, RULE_numexpr);
					State = 98;
					if (!(Precpred(_ctx, 2))) throw new FailedPredicateException(this, "Precpred(_ctx, 2)");
					State = 99;
					_localctx.op = addop();
					State = 100;
					_localctx.rhs = _localctx._mulexpr = mulexpr(0);
					_localctx.node =  new DyadicNode { Left = _localctx.lhs.node, Operator = _localctx.op.@operator, Right = _localctx.rhs.node };
					}
					} 
				}
				State = 107;
				_errHandler.Sync(this);
				_alt = Interpreter.AdaptivePredict(_input,5,_ctx);
			}
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			UnrollRecursionContexts(_parentctx);
		}
		return _localctx;
	}

	public class MulexprContext : ParserRuleContext {
		public INode node;
		public MulexprContext lhs;
		public NegexprContext _negexpr;
		public MulopContext op;
		public NegexprContext rhs;
		public MulexprContext mulexpr() {
			return GetRuleContext<MulexprContext>(0);
		}
		public MulopContext mulop() {
			return GetRuleContext<MulopContext>(0);
		}
		public NegexprContext negexpr() {
			return GetRuleContext<NegexprContext>(0);
		}
		public MulexprContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_mulexpr; } }
		public override void EnterRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.EnterMulexpr(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.ExitMulexpr(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IAlriMexExpressionVisitor<TResult> typedVisitor = visitor as IAlriMexExpressionVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitMulexpr(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public MulexprContext mulexpr() {
		return mulexpr(0);
	}

	private MulexprContext mulexpr(int _p) {
		ParserRuleContext _parentctx = _ctx;
		int _parentState = State;
		MulexprContext _localctx = new MulexprContext(_ctx, _parentState);
		MulexprContext _prevctx = _localctx;
		int _startState = 12;
		EnterRecursionRule(_localctx, 12, RULE_mulexpr, _p);
		try {
			int _alt;
			EnterOuterAlt(_localctx, 1);
			{
			{
			State = 109;
			_localctx._negexpr = negexpr();
			_localctx.node =  _localctx._negexpr.node;
			}
			_ctx.stop = _input.Lt(-1);
			State = 119;
			_errHandler.Sync(this);
			_alt = Interpreter.AdaptivePredict(_input,6,_ctx);
			while ( _alt!=2 && _alt!=global::Antlr4.Runtime.Atn.ATN.InvalidAltNumber ) {
				if ( _alt==1 ) {
					if ( _parseListeners!=null )
						TriggerExitRuleEvent();
					_prevctx = _localctx;
					{
					{
					_localctx = new MulexprContext(_parentctx, _parentState);
					_localctx.lhs = _prevctx;
					PushNewRecursionContext(_localctx, _startState, RULE_mulexpr);
					State = 112;
					if (!(Precpred(_ctx, 2))) throw new FailedPredicateException(this, "Precpred(_ctx, 2)");
					State = 113;
					_localctx.op = mulop();
					State = 114;
					_localctx.rhs = _localctx._negexpr = negexpr();
					_localctx.node =  new DyadicNode { Left = _localctx.lhs.node, Operator = _localctx.op.@operator, Right = _localctx.rhs.node };
					}
					} 
				}
				State = 121;
				_errHandler.Sync(this);
				_alt = Interpreter.AdaptivePredict(_input,6,_ctx);
			}
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			UnrollRecursionContexts(_parentctx);
		}
		return _localctx;
	}

	public class NegexprContext : ParserRuleContext {
		public INode node;
		public NegexprContext rhs;
		public PowexprContext _powexpr;
		public ITerminalNode MINUS() { return GetToken(AlriMexExpressionParser.MINUS, 0); }
		public NegexprContext negexpr() {
			return GetRuleContext<NegexprContext>(0);
		}
		public ITerminalNode PLUS() { return GetToken(AlriMexExpressionParser.PLUS, 0); }
		public PowexprContext powexpr() {
			return GetRuleContext<PowexprContext>(0);
		}
		public NegexprContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_negexpr; } }
		public override void EnterRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.EnterNegexpr(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.ExitNegexpr(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IAlriMexExpressionVisitor<TResult> typedVisitor = visitor as IAlriMexExpressionVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitNegexpr(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public NegexprContext negexpr() {
		NegexprContext _localctx = new NegexprContext(_ctx, State);
		EnterRule(_localctx, 14, RULE_negexpr);
		try {
			State = 133;
			_errHandler.Sync(this);
			switch (_input.La(1)) {
			case MINUS:
				EnterOuterAlt(_localctx, 1);
				{
				State = 122;
				Match(MINUS);
				State = 123;
				_localctx.rhs = negexpr();
				_localctx.node =  Negate(_localctx.rhs.node);
				}
				break;
			case PLUS:
				EnterOuterAlt(_localctx, 2);
				{
				State = 126;
				Match(PLUS);
				State = 127;
				_localctx.rhs = negexpr();
				_localctx.node =  _localctx.rhs.node;
				}
				break;
			case INTEGER:
			case FLOAT:
			case EE:
			case FALSE:
			case PI:
			case TRUE:
			case IDENTIFIER:
			case LPAREN:
			case STRING:
				EnterOuterAlt(_localctx, 3);
				{
				State = 130;
				_localctx._powexpr = powexpr(0);
				_localctx.node =  _localctx._powexpr.node;
				}
				break;
			default:
				throw new NoViableAltException(this);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class PowexprContext : ParserRuleContext {
		public INode node;
		public PowexprContext lhs;
		public FactorialContext _factorial;
		public SignedfactorialContext rhs;
		public PowexprContext powexpr() {
			return GetRuleContext<PowexprContext>(0);
		}
		public ITerminalNode CARET() { return GetToken(AlriMexExpressionParser.CARET, 0); }
		public ITerminalNode STARSTAR() { return GetToken(AlriMexExpressionParser.STARSTAR, 0); }
		public SignedfactorialContext signedfactorial() {
			return GetRuleContext<SignedfactorialContext>(0);
		}
		public FactorialContext factorial() {
			return GetRuleContext<FactorialContext>(0);
		}
		public PowexprContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_powexpr; } }
		public override void EnterRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.EnterPowexpr(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.ExitPowexpr(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IAlriMexExpressionVisitor<TResult> typedVisitor = visitor as IAlriMexExpressionVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitPowexpr(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public PowexprContext powexpr() {
		return powexpr(0);
	}

	private PowexprContext powexpr(int _p) {
		ParserRuleContext _parentctx = _ctx;
		int _parentState = State;
		PowexprContext _localctx = new PowexprContext(_ctx, _parentState);
		PowexprContext _prevctx = _localctx;
		int _startState = 16;
		EnterRecursionRule(_localctx, 16, RULE_powexpr, _p);
		int _la;
		try {
			int _alt;
			EnterOuterAlt(_localctx, 1);
			{
			{
			State = 136;
			_localctx._factorial = factorial();
			_localctx.node =  _localctx._factorial.node;
			}
			_ctx.stop = _input.Lt(-1);
			State = 146;
			_errHandler.Sync(this);
			_alt = Interpreter.AdaptivePredict(_input,8,_ctx);
			while ( _alt!=2 && _alt!=global::Antlr4.Runtime.Atn.ATN.InvalidAltNumber ) {
				if ( _alt==1 ) {
					if ( _parseListeners!=null )
						TriggerExitRuleEvent();
					_prevctx = _localctx;
					{
					{
					_localctx = new PowexprContext(_parentctx, _parentState);
					_localctx.lhs = _prevctx;
					PushNewRecursionContext(_localctx, _startState, RULE_powexpr);
					State = 139;
					if (!(Precpred(_ctx, 2))) throw new FailedPredicateException(this, "Precpred(_ctx, 2)");
					State = 140;
					_la = _input.La(1);
					if ( !(_la==CARET || _la==STARSTAR) ) {
					_errHandler.RecoverInline(this);
					}
					else {
						if ( _input.La(1)==TokenConstants.Eof ) matchedEOF = true;
						_errHandler.ReportMatch(this);
						Consume();
					}
					State = 141;
					_localctx.rhs = signedfactorial();
					_localctx.node =  new DyadicNode { Left = _localctx.lhs.node, Operator = DyadicOperator.Pow, Right = _localctx.rhs.node };
					}
					} 
				}
				State = 148;
				_errHandler.Sync(this);
				_alt = Interpreter.AdaptivePredict(_input,8,_ctx);
			}
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			UnrollRecursionContexts(_parentctx);
		}
		return _localctx;
	}

	public class SignedfactorialContext : ParserRuleContext {
		public INode node;
		public SignedfactorialContext rhs;
		public FactorialContext _factorial;
		public ITerminalNode MINUS() { return GetToken(AlriMexExpressionParser.MINUS, 0); }
		public SignedfactorialContext signedfactorial() {
			return GetRuleContext<SignedfactorialContext>(0);
		}
		public ITerminalNode PLUS() { return GetToken(AlriMexExpressionParser.PLUS, 0); }
		public FactorialContext factorial() {
			return GetRuleContext<FactorialContext>(0);
		}
		public SignedfactorialContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_signedfactorial; } }
		public override void EnterRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.EnterSignedfactorial(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.ExitSignedfactorial(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IAlriMexExpressionVisitor<TResult> typedVisitor = visitor as IAlriMexExpressionVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitSignedfactorial(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public SignedfactorialContext signedfactorial() {
		SignedfactorialContext _localctx = new SignedfactorialContext(_ctx, State);
		EnterRule(_localctx, 18, RULE_signedfactorial);
		try {
			State = 160;
			_errHandler.Sync(this);
			switch (_input.La(1)) {
			case MINUS:
				EnterOuterAlt(_localctx, 1);
				{
				State = 149;
				Match(MINUS);
				State = 150;
				_localctx.rhs = signedfactorial();
				_localctx.node =  Negate(_localctx.rhs.node);
				}
				break;
			case PLUS:
				EnterOuterAlt(_localctx, 2);
				{
				State = 153;
				Match(PLUS);
				State = 154;
				_localctx.rhs = signedfactorial();
				_localctx.node =  _localctx.rhs.node;
				}
				break;
			case INTEGER:
			case FLOAT:
			case EE:
			case FALSE:
			case PI:
			case TRUE:
			case IDENTIFIER:
			case LPAREN:
			case STRING:
				EnterOuterAlt(_localctx, 3);
				{
				State = 157;
				_localctx._factorial = factorial();
				_localctx.node =  _localctx._factorial.node;
				}
				break;
			default:
				throw new NoViableAltException(this);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class FactorialContext : ParserRuleContext {
		public INode node;
		public TermContext _term;
		public TermContext term() {
			return GetRuleContext<TermContext>(0);
		}
		public ITerminalNode EXCLAIM() { return GetToken(AlriMexExpressionParser.EXCLAIM, 0); }
		public FactorialContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_factorial; } }
		public override void EnterRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.EnterFactorial(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.ExitFactorial(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IAlriMexExpressionVisitor<TResult> typedVisitor = visitor as IAlriMexExpressionVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitFactorial(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public FactorialContext factorial() {
		FactorialContext _localctx = new FactorialContext(_ctx, State);
		EnterRule(_localctx, 20, RULE_factorial);
		try {
			State = 169;
			_errHandler.Sync(this);
			switch ( Interpreter.AdaptivePredict(_input,10,_ctx) ) {
			case 1:
				EnterOuterAlt(_localctx, 1);
				{
				State = 162;
				_localctx._term = term();
				_localctx.node =  _localctx._term.node;
				}
				break;
			case 2:
				EnterOuterAlt(_localctx, 2);
				{
				State = 165;
				_localctx._term = term();
				State = 166;
				Match(EXCLAIM);
				_localctx.node =  new MonadicNode { Operator = MonadicOperator.Factorial, Node = _localctx._term.node };
				}
				break;
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class TermContext : ParserRuleContext {
		public INode node;
		public IToken _INTEGER;
		public IToken _FLOAT;
		public IToken _STRING;
		public ExprContext _expr;
		public ConstantContext _constant;
		public FunctionContext _function;
		public IToken _IDENTIFIER;
		public ITerminalNode INTEGER() { return GetToken(AlriMexExpressionParser.INTEGER, 0); }
		public ITerminalNode FLOAT() { return GetToken(AlriMexExpressionParser.FLOAT, 0); }
		public ITerminalNode STRING() { return GetToken(AlriMexExpressionParser.STRING, 0); }
		public ITerminalNode LPAREN() { return GetToken(AlriMexExpressionParser.LPAREN, 0); }
		public ExprContext expr() {
			return GetRuleContext<ExprContext>(0);
		}
		public ITerminalNode RPAREN() { return GetToken(AlriMexExpressionParser.RPAREN, 0); }
		public ConstantContext constant() {
			return GetRuleContext<ConstantContext>(0);
		}
		public FunctionContext function() {
			return GetRuleContext<FunctionContext>(0);
		}
		public ITerminalNode IDENTIFIER() { return GetToken(AlriMexExpressionParser.IDENTIFIER, 0); }
		public TermContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_term; } }
		public override void EnterRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.EnterTerm(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.ExitTerm(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IAlriMexExpressionVisitor<TResult> typedVisitor = visitor as IAlriMexExpressionVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitTerm(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public TermContext term() {
		TermContext _localctx = new TermContext(_ctx, State);
		EnterRule(_localctx, 22, RULE_term);
		try {
			State = 190;
			_errHandler.Sync(this);
			switch ( Interpreter.AdaptivePredict(_input,11,_ctx) ) {
			case 1:
				EnterOuterAlt(_localctx, 1);
				{
				State = 171;
				_localctx._INTEGER = Match(INTEGER);
				_localctx.node =  ParseInteger((_localctx._INTEGER!=null?_localctx._INTEGER.Text:null));
				}
				break;
			case 2:
				EnterOuterAlt(_localctx, 2);
				{
				State = 173;
				_localctx._FLOAT = Match(FLOAT);
				_localctx.node =  ParseFloat((_localctx._FLOAT!=null?_localctx._FLOAT.Text:null));
				}
				break;
			case 3:
				EnterOuterAlt(_localctx, 3);
				{
				State = 175;
				_localctx._STRING = Match(STRING);
				_localctx.node =  ParseString((_localctx._STRING!=null?_localctx._STRING.Text:null));
				}
				break;
			case 4:
				EnterOuterAlt(_localctx, 4);
				{
				State = 177;
				Match(LPAREN);
				State = 178;
				_localctx._expr = expr(0);
				State = 179;
				Match(RPAREN);
				_localctx.node =  _localctx._expr.node;
				}
				break;
			case 5:
				EnterOuterAlt(_localctx, 5);
				{
				State = 182;
				_localctx._constant = constant();
				_localctx.node =  _localctx._constant.node;
				}
				break;
			case 6:
				EnterOuterAlt(_localctx, 6);
				{
				State = 185;
				_localctx._function = function();
				_localctx.node =  _localctx._function.node;
				}
				break;
			case 7:
				EnterOuterAlt(_localctx, 7);
				{
				State = 188;
				_localctx._IDENTIFIER = Match(IDENTIFIER);
				_localctx.node =  ParseVariable((_localctx._IDENTIFIER!=null?_localctx._IDENTIFIER.Text:null));
				}
				break;
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class FunctionContext : ParserRuleContext {
		public FunctionNode node;
		public IToken functionName;
		public ArgumentlistContext _argumentlist;
		public ITerminalNode LPAREN() { return GetToken(AlriMexExpressionParser.LPAREN, 0); }
		public ArgumentlistContext argumentlist() {
			return GetRuleContext<ArgumentlistContext>(0);
		}
		public ITerminalNode RPAREN() { return GetToken(AlriMexExpressionParser.RPAREN, 0); }
		public ITerminalNode IDENTIFIER() { return GetToken(AlriMexExpressionParser.IDENTIFIER, 0); }
		public FunctionContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_function; } }
		public override void EnterRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.EnterFunction(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.ExitFunction(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IAlriMexExpressionVisitor<TResult> typedVisitor = visitor as IAlriMexExpressionVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitFunction(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public FunctionContext function() {
		FunctionContext _localctx = new FunctionContext(_ctx, State);
		EnterRule(_localctx, 24, RULE_function);
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 192;
			_localctx.functionName = Match(IDENTIFIER);
			State = 193;
			Match(LPAREN);
			State = 194;
			_localctx._argumentlist = argumentlist();
			State = 195;
			Match(RPAREN);
			_localctx.node =  new FunctionNode { Name = (_localctx.functionName!=null?_localctx.functionName.Text:null).ToUpper(System.Globalization.CultureInfo.InvariantCulture), Arguments = _localctx._argumentlist.arguments};
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class ArgumentlistContext : ParserRuleContext {
		public Arguments arguments;
		public ArgContext lhs;
		public ArgContext rhs;
		public ArgContext[] arg() {
			return GetRuleContexts<ArgContext>();
		}
		public ArgContext arg(int i) {
			return GetRuleContext<ArgContext>(i);
		}
		public ITerminalNode[] COMMA() { return GetTokens(AlriMexExpressionParser.COMMA); }
		public ITerminalNode COMMA(int i) {
			return GetToken(AlriMexExpressionParser.COMMA, i);
		}
		public ITerminalNode[] SEMICOLON() { return GetTokens(AlriMexExpressionParser.SEMICOLON); }
		public ITerminalNode SEMICOLON(int i) {
			return GetToken(AlriMexExpressionParser.SEMICOLON, i);
		}
		public ArgumentlistContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_argumentlist; } }
		public override void EnterRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.EnterArgumentlist(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.ExitArgumentlist(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IAlriMexExpressionVisitor<TResult> typedVisitor = visitor as IAlriMexExpressionVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitArgumentlist(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public ArgumentlistContext argumentlist() {
		ArgumentlistContext _localctx = new ArgumentlistContext(_ctx, State);
		EnterRule(_localctx, 26, RULE_argumentlist);
		int _la;
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 198;
			_localctx.lhs = arg();
			_localctx.arguments = new Arguments();if(_localctx.lhs.argument != null){_localctx.arguments.Add(_localctx.lhs.argument);}
			State = 206;
			_errHandler.Sync(this);
			_la = _input.La(1);
			while (_la==COMMA || _la==SEMICOLON) {
				{
				{
				State = 200;
				_la = _input.La(1);
				if ( !(_la==COMMA || _la==SEMICOLON) ) {
				_errHandler.RecoverInline(this);
				}
				else {
					if ( _input.La(1)==TokenConstants.Eof ) matchedEOF = true;
					_errHandler.ReportMatch(this);
					Consume();
				}
				State = 201;
				_localctx.rhs = arg();
				_localctx.arguments.Add(_localctx.rhs.argument);
				}
				}
				State = 208;
				_errHandler.Sync(this);
				_la = _input.La(1);
			}
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class ArgContext : ParserRuleContext {
		public Argument argument;
		public ExprContext _expr;
		public ExplicitParameterNameContext _explicitParameterName;
		public ExprContext expr() {
			return GetRuleContext<ExprContext>(0);
		}
		public ExplicitParameterNameContext explicitParameterName() {
			return GetRuleContext<ExplicitParameterNameContext>(0);
		}
		public ITerminalNode GETS() { return GetToken(AlriMexExpressionParser.GETS, 0); }
		public ArgContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_arg; } }
		public override void EnterRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.EnterArg(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.ExitArg(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IAlriMexExpressionVisitor<TResult> typedVisitor = visitor as IAlriMexExpressionVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitArg(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public ArgContext arg() {
		ArgContext _localctx = new ArgContext(_ctx, State);
		EnterRule(_localctx, 28, RULE_arg);
		try {
			State = 218;
			_errHandler.Sync(this);
			switch ( Interpreter.AdaptivePredict(_input,13,_ctx) ) {
			case 1:
				EnterOuterAlt(_localctx, 1);
				{
				State = 209;
				_localctx._expr = expr(0);
				_localctx.argument = new Argument { Node = _localctx._expr.node };
				}
				break;
			case 2:
				EnterOuterAlt(_localctx, 2);
				{
				State = 212;
				_localctx._explicitParameterName = explicitParameterName();
				State = 213;
				Match(GETS);
				State = 214;
				_localctx._expr = expr(0);
				_localctx.argument = new Argument { ExplicitParameterName = (_localctx._explicitParameterName!=null?_input.GetText(_localctx._explicitParameterName.start,_localctx._explicitParameterName.stop):null), Node = _localctx._expr.node };
				}
				break;
			case 3:
				EnterOuterAlt(_localctx, 3);
				{
				_localctx.argument = null;
				}
				break;
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class ConstantContext : ParserRuleContext {
		public INode node;
		public ITerminalNode PI() { return GetToken(AlriMexExpressionParser.PI, 0); }
		public ITerminalNode EE() { return GetToken(AlriMexExpressionParser.EE, 0); }
		public ITerminalNode FALSE() { return GetToken(AlriMexExpressionParser.FALSE, 0); }
		public ITerminalNode TRUE() { return GetToken(AlriMexExpressionParser.TRUE, 0); }
		public ConstantContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_constant; } }
		public override void EnterRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.EnterConstant(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.ExitConstant(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IAlriMexExpressionVisitor<TResult> typedVisitor = visitor as IAlriMexExpressionVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitConstant(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public ConstantContext constant() {
		ConstantContext _localctx = new ConstantContext(_ctx, State);
		EnterRule(_localctx, 30, RULE_constant);
		try {
			State = 228;
			_errHandler.Sync(this);
			switch (_input.La(1)) {
			case PI:
				EnterOuterAlt(_localctx, 1);
				{
				State = 220;
				Match(PI);
				_localctx.node =  new DoubleConstantNode { Constant = ParserConstant.Pi };
				}
				break;
			case EE:
				EnterOuterAlt(_localctx, 2);
				{
				State = 222;
				Match(EE);
				_localctx.node =  new DoubleConstantNode { Constant = ParserConstant.E };
				}
				break;
			case FALSE:
				EnterOuterAlt(_localctx, 3);
				{
				State = 224;
				Match(FALSE);
				_localctx.node =  new BooleanConstantNode { Constant = ParserConstant.False };
				}
				break;
			case TRUE:
				EnterOuterAlt(_localctx, 4);
				{
				State = 226;
				Match(TRUE);
				_localctx.node =  new BooleanConstantNode { Constant = ParserConstant.True };
				}
				break;
			default:
				throw new NoViableAltException(this);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class RelopContext : ParserRuleContext {
		public DyadicOperator @operator;
		public ITerminalNode NE() { return GetToken(AlriMexExpressionParser.NE, 0); }
		public ITerminalNode LE() { return GetToken(AlriMexExpressionParser.LE, 0); }
		public ITerminalNode LT() { return GetToken(AlriMexExpressionParser.LT, 0); }
		public ITerminalNode GE() { return GetToken(AlriMexExpressionParser.GE, 0); }
		public ITerminalNode GT() { return GetToken(AlriMexExpressionParser.GT, 0); }
		public ITerminalNode EQ() { return GetToken(AlriMexExpressionParser.EQ, 0); }
		public RelopContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_relop; } }
		public override void EnterRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.EnterRelop(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.ExitRelop(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IAlriMexExpressionVisitor<TResult> typedVisitor = visitor as IAlriMexExpressionVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitRelop(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public RelopContext relop() {
		RelopContext _localctx = new RelopContext(_ctx, State);
		EnterRule(_localctx, 32, RULE_relop);
		try {
			State = 242;
			_errHandler.Sync(this);
			switch (_input.La(1)) {
			case NE:
				EnterOuterAlt(_localctx, 1);
				{
				State = 230;
				Match(NE);
				_localctx.@operator = DyadicOperator.NotEqual;
				}
				break;
			case LE:
				EnterOuterAlt(_localctx, 2);
				{
				State = 232;
				Match(LE);
				_localctx.@operator = DyadicOperator.LessThanOrEqual;
				}
				break;
			case LT:
				EnterOuterAlt(_localctx, 3);
				{
				State = 234;
				Match(LT);
				_localctx.@operator = DyadicOperator.LessThan;
				}
				break;
			case GE:
				EnterOuterAlt(_localctx, 4);
				{
				State = 236;
				Match(GE);
				_localctx.@operator = DyadicOperator.GreaterThanOrEqual;
				}
				break;
			case GT:
				EnterOuterAlt(_localctx, 5);
				{
				State = 238;
				Match(GT);
				_localctx.@operator = DyadicOperator.GreaterThan;
				}
				break;
			case EQ:
				EnterOuterAlt(_localctx, 6);
				{
				State = 240;
				Match(EQ);
				_localctx.@operator = DyadicOperator.Equal;
				}
				break;
			default:
				throw new NoViableAltException(this);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class AddopContext : ParserRuleContext {
		public DyadicOperator @operator;
		public ITerminalNode PLUS() { return GetToken(AlriMexExpressionParser.PLUS, 0); }
		public ITerminalNode MINUS() { return GetToken(AlriMexExpressionParser.MINUS, 0); }
		public AddopContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_addop; } }
		public override void EnterRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.EnterAddop(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.ExitAddop(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IAlriMexExpressionVisitor<TResult> typedVisitor = visitor as IAlriMexExpressionVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitAddop(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public AddopContext addop() {
		AddopContext _localctx = new AddopContext(_ctx, State);
		EnterRule(_localctx, 34, RULE_addop);
		try {
			State = 248;
			_errHandler.Sync(this);
			switch (_input.La(1)) {
			case PLUS:
				EnterOuterAlt(_localctx, 1);
				{
				State = 244;
				Match(PLUS);
				_localctx.@operator = DyadicOperator.Add;
				}
				break;
			case MINUS:
				EnterOuterAlt(_localctx, 2);
				{
				State = 246;
				Match(MINUS);
				_localctx.@operator = DyadicOperator.Subtract;
				}
				break;
			default:
				throw new NoViableAltException(this);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class MulopContext : ParserRuleContext {
		public DyadicOperator @operator;
		public ITerminalNode STAR() { return GetToken(AlriMexExpressionParser.STAR, 0); }
		public ITerminalNode SLASH() { return GetToken(AlriMexExpressionParser.SLASH, 0); }
		public ITerminalNode BACKSLASH() { return GetToken(AlriMexExpressionParser.BACKSLASH, 0); }
		public ITerminalNode MOD() { return GetToken(AlriMexExpressionParser.MOD, 0); }
		public MulopContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_mulop; } }
		public override void EnterRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.EnterMulop(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.ExitMulop(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IAlriMexExpressionVisitor<TResult> typedVisitor = visitor as IAlriMexExpressionVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitMulop(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public MulopContext mulop() {
		MulopContext _localctx = new MulopContext(_ctx, State);
		EnterRule(_localctx, 36, RULE_mulop);
		try {
			State = 258;
			_errHandler.Sync(this);
			switch (_input.La(1)) {
			case STAR:
				EnterOuterAlt(_localctx, 1);
				{
				State = 250;
				Match(STAR);
				_localctx.@operator = DyadicOperator.Multiply;
				}
				break;
			case SLASH:
				EnterOuterAlt(_localctx, 2);
				{
				State = 252;
				Match(SLASH);
				_localctx.@operator = DyadicOperator.Divide;
				}
				break;
			case BACKSLASH:
				EnterOuterAlt(_localctx, 3);
				{
				State = 254;
				Match(BACKSLASH);
				_localctx.@operator = DyadicOperator.IntegerDivide;
				}
				break;
			case MOD:
				EnterOuterAlt(_localctx, 4);
				{
				State = 256;
				Match(MOD);
				_localctx.@operator = DyadicOperator.Modulo;
				}
				break;
			default:
				throw new NoViableAltException(this);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class ExplicitParameterNameContext : ParserRuleContext {
		public ITerminalNode IDENTIFIER() { return GetToken(AlriMexExpressionParser.IDENTIFIER, 0); }
		public ExplicitParameterNameContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_explicitParameterName; } }
		public override void EnterRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.EnterExplicitParameterName(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IAlriMexExpressionListener typedListener = listener as IAlriMexExpressionListener;
			if (typedListener != null) typedListener.ExitExplicitParameterName(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IAlriMexExpressionVisitor<TResult> typedVisitor = visitor as IAlriMexExpressionVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitExplicitParameterName(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public ExplicitParameterNameContext explicitParameterName() {
		ExplicitParameterNameContext _localctx = new ExplicitParameterNameContext(_ctx, State);
		EnterRule(_localctx, 38, RULE_explicitParameterName);
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 260;
			Match(IDENTIFIER);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public override bool Sempred(RuleContext _localctx, int ruleIndex, int predIndex) {
		switch (ruleIndex) {
		case 1: return expr_sempred((ExprContext)_localctx, predIndex);
		case 2: return andexpr_sempred((AndexprContext)_localctx, predIndex);
		case 5: return numexpr_sempred((NumexprContext)_localctx, predIndex);
		case 6: return mulexpr_sempred((MulexprContext)_localctx, predIndex);
		case 8: return powexpr_sempred((PowexprContext)_localctx, predIndex);
		}
		return true;
	}
	private bool expr_sempred(ExprContext _localctx, int predIndex) {
		switch (predIndex) {
		case 0: return Precpred(_ctx, 2);
		}
		return true;
	}
	private bool andexpr_sempred(AndexprContext _localctx, int predIndex) {
		switch (predIndex) {
		case 1: return Precpred(_ctx, 2);
		}
		return true;
	}
	private bool numexpr_sempred(NumexprContext _localctx, int predIndex) {
		switch (predIndex) {
		case 2: return Precpred(_ctx, 2);
		}
		return true;
	}
	private bool mulexpr_sempred(MulexprContext _localctx, int predIndex) {
		switch (predIndex) {
		case 3: return Precpred(_ctx, 2);
		}
		return true;
	}
	private bool powexpr_sempred(PowexprContext _localctx, int predIndex) {
		switch (predIndex) {
		case 4: return Precpred(_ctx, 2);
		}
		return true;
	}

	public static readonly string[] ruleNames = {
		"r", "expr", "andexpr", "notexpr", "relexpr", "numexpr", "mulexpr", "negexpr", 
		"powexpr", "signedfactorial", "factorial", "term", "function", "argumentlist", 
		"arg", "constant", "relop", "addop", "mulop", "explicitParameterName"
	};

	private static readonly string[] _LiteralNames = {
		null, null, null, null, null, "'='", null, null, "':='", "'>'", null, 
		"'<'", null, null, null, null, null, null, null, "'\\'", "'^'", "','", 
		"';'", "'&&'", "'||'", "'!'", "'('", null, "'+'", "')'", "'/'", null, 
		"'*'"
	};
	private static readonly string[] _SymbolicNames = {
		null, "INTEGER", "FLOAT", "AND", "EE", "EQ", "FALSE", "GE", "GETS", "GT", 
		"LE", "LT", "MOD", "NE", "NOT", "OR", "PI", "TRUE", "IDENTIFIER", "BACKSLASH", 
		"CARET", "COMMA", "SEMICOLON", "DOUBLEAMPERSAND", "DOUBLEBAR", "EXCLAIM", 
		"LPAREN", "MINUS", "PLUS", "RPAREN", "SLASH", "STARSTAR", "STAR", "STRING", 
		"WS", "ERRORCHAR"
	};
	public static readonly IVocabulary DefaultVocabulary = new Vocabulary(_LiteralNames, _SymbolicNames);

	[NotNull]
	public override IVocabulary Vocabulary
	{
		get
		{
			return DefaultVocabulary;
		}
	}

	[Obsolete("Use Vocabulary instead.")]
	public static readonly string[] tokenNames = GenerateTokenNames(DefaultVocabulary, _SymbolicNames.Length);

	private static string[] GenerateTokenNames(IVocabulary vocabulary, int length) {
		string[] tokenNames = new string[length];
		for (int i = 0; i < tokenNames.Length; i++) {
			tokenNames[i] = vocabulary.GetLiteralName(i);
			if (tokenNames[i] == null) {
				tokenNames[i] = vocabulary.GetSymbolicName(i);
			}

			if (tokenNames[i] == null) {
				tokenNames[i] = "<INVALID>";
			}
		}

		return tokenNames;
	}

	[Obsolete("Use IRecognizer.Vocabulary instead.")]
	public override string[] TokenNames
	{
		get
		{
			return tokenNames;
		}
	}

	public override string GrammarFileName { get { return "AlriMexExpression.g4"; } }

	public override string[] RuleNames { get { return ruleNames; } }

	private static VariableNode ParseVariable(string variableName) {
		Regex r = new Regex("^[VvXx]([1-9][0-9]*)?$");
		if (!r.Match(variableName).Success) {
			throw new Exception($"'{variableName}' is not a valid variable reference. Variable references must be of the form X, X1, X2, X27 etc. If you used {variableName} as a named parameter in a function, make sure you have specified '{variableName} := value', not '{variableName} = value'");
		}

		return new VariableNode { Index = variableName.Length==1 ? 1 : int.Parse(variableName.Substring(1))};
	}

	private static INode Negate(INode node) {
		IntegerNode integerNode = node as IntegerNode;
		if (integerNode!=null) {
			return new IntegerNode { Value = 0 - integerNode.Value };
		}
		DoubleNode doubleNode = node as DoubleNode;
		if (doubleNode!=null) {
			return new DoubleNode { Value = 0 - doubleNode.Value };
		}
		return new MonadicNode { Operator = MonadicOperator.Negate, Node = node };
	}

	private static INode ParseInteger(string text) {
		int i;
		if (int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out i)) {
			return new IntegerNode { Value = i };
		}

		bool isDigits = text.Length > 0;
		foreach (char c in text) {
			if (c < '0' || c > '9') {
				isDigits = false;
			}
		}

		if (isDigits) {
			return new DoubleNode { Value = double.Parse(text, System.Globalization.CultureInfo.InvariantCulture) };
		}

		return new IntegerNode { Value = int.Parse(text) };
	}

	private static DoubleNode ParseFloat(string text) {
		string coercedText = text.Replace('d', 'e').Replace('D', 'E').Replace(',', '.');
		return new DoubleNode { Value = double.Parse(coercedText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture) };
	}

	private static StringNode ParseString(string rawText) {
		string strippedText = rawText.Substring(1, rawText.Length-2);
		return new StringNode { Value = strippedText.Replace("\\\"", "\"").Replace("\\\\", "\\") };
	}
	
	public AlriMexExpressionParser(ITokenStream input)
		: base(input)
	{
		_interp = new ParserATNSimulator(this, _ATN);
	}

    public override string SerializedAtn => _serializedATN;
	public static readonly string _serializedATN = "";
	public static readonly ATN _ATN = new ATNDeserializer().Deserialize(_serializedATN.ToCharArray());
}
} // namespace
