using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AlriMex.Templates;

namespace AlriMex.R
{
	using System;
	using Antlr4.Runtime;
	using Antlr4.Runtime.Atn;
	using Antlr4.Runtime.Misc;
	using Antlr4.Runtime.Tree;
	using DFA = Antlr4.Runtime.Dfa.DFA;
	using System.Collections.Generic;
	using DecisionInfo = Antlr4.Runtime.Atn.DecisionInfo;
	using IToken = Antlr4.Runtime.IToken;

	[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
	[System.CLSCompliant(false)]
	public class RResultsParser : Parser {
		public const int
			INTEGER=1, FLOAT=2, COMMA=3, DIRSEP=4, DRIVE=5, EQUALS=6, LPAREN=7, NA=8, 
			RPAREN=9, STARTDATA=10, STARTGRAPHICS=11, STARTNAMES=12, STARTTITLES=13, 
			STARTVECTOR=14, IDENTIFIER=15, WS=16, STRING=17;
		public const int
			RULE_compileUnit = 0, RULE_stanza = 1, RULE_nameAndData = 2, RULE_charts = 3, 
			RULE_chartRow = 4, RULE_path = 5, RULE_nameAndValues = 6, RULE_dataAndValues = 7, 
			RULE_titleAndValues = 8, RULE_expression = 9, RULE_term = 10, RULE_vector = 11;
		protected const int EOF = -1;

		private object PathToChart(string path) {
			if (".svg".Equals(Path.GetExtension(path), StringComparison.OrdinalIgnoreCase)) {
				return VectorPicture(File.ReadAllText(path));
			}
			using (Image image = Image.FromFile(path)) {
				using (MemoryStream stream = new MemoryStream()) {
					image.Save(stream, ImageFormat.Png);
					return new ReportPicture(stream.ToArray(), image.Width, image.Height);
				}
			}
		}

		internal static ReportVectorPicture VectorPicture(string text) {
			int start = text.IndexOf("<svg", StringComparison.OrdinalIgnoreCase);
			if (start < 0) {
				throw new InvalidDataException("The chart file has no svg element.");
			}
			string svg = text.Substring(start).TrimEnd();
			int tagEnd = svg.IndexOf('>');
			string element = tagEnd < 0 ? svg : svg.Substring(0, tagEnd);
			int width = Pixels(element, "width");
			int height = Pixels(element, "height");
			if (width <= 0 || height <= 0) {
				Match viewBox = Regex.Match(element, "viewBox=[\"']\\s*[-\\d.]+[\\s,]+[-\\d.]+[\\s,]+([\\d.]+)[\\s,]+([\\d.]+)");
				if (viewBox.Success) {
					width = (int)Math.Round(double.Parse(viewBox.Groups[1].Value, CultureInfo.InvariantCulture));
					height = (int)Math.Round(double.Parse(viewBox.Groups[2].Value, CultureInfo.InvariantCulture));
				}
			}
			if (width <= 0 || height <= 0) {
				throw new InvalidDataException("The chart file's svg element has no size.");
			}
			return new ReportVectorPicture(svg, width, height);
		}

		private static int Pixels(string element, string attribute) {
			Match match = Regex.Match(element, "\\b" + attribute + "=([\"'])\\s*([\\d.]+)\\s*(pt|px|in|cm|mm)?\\s*\\1");
			if (!match.Success) {
				return 0;
			}
			double value = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
			double unitsPerInch;
			switch (match.Groups[3].Value) {
				case "pt":
					unitsPerInch = 72d;
					break;
				case "in":
					unitsPerInch = 1d;
					break;
				case "cm":
					unitsPerInch = 2.54;
					break;
				case "mm":
					unitsPerInch = 25.4;
					break;
				default:
					unitsPerInch = 96d;
					break;
			}
			return (int)Math.Round(value * 96d / unitsPerInch);
		}

		private static string PathToName(string path) {
			return Path.GetFileNameWithoutExtension(path);
		}

		private static string ToStringBody(string rawParsedString) {
			return rawParsedString.Substring(1, rawParsedString.Length - 2).Replace("\\\"", "\"");
		}

		private static Dictionary<string, object> CoalesceNamesAndValues(List<string> names, List<object> values, List<string> titles) {
			Dictionary<string, object> result = new Dictionary<string, object>();
			for (int i = 0; i < names.Count; i++) {
				string name = names[i];
				object value = values[i];
				if (value is List<object>) {
					string title = titles != null && titles.Count > i ? titles[i] : names[i];
					result[name] = new TitleAndValue { Title = title, Value = value };
				} else {
					result[name] = value;
				}
			}
			return result;
		}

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

		[System.Obsolete("Use IRecognizer.Vocabulary instead.")]
		public override string[] TokenNames {
			get {
				return tokenNames;
			}
		}

		[NotNull]
		public override IVocabulary Vocabulary {
			get {
				return DefaultVocabulary;
			}
		}

		public override string GrammarFileName { get { return "RResults.g4"; } }

		public override string[] RuleNames { get { return ruleNames; } }

		public override string SerializedAtn { get { return _serializedATN; } }

		public RResultsParser(ITokenStream input)
			: base(input)
		{
			_interp = new ParserATNSimulator(this, _ATN);
		}

		[RuleVersion(0)]
		public CompileUnitContext compileUnit() {
			CompileUnitContext _localctx = new CompileUnitContext(_ctx, State);
			EnterRule(_localctx, 0, RULE_compileUnit);
			_localctx.Values = new Dictionary<string, object>();
			int _la;
			try {
				EnterOuterAlt(_localctx, 1);
				State = 27;
				_errHandler.Sync(this);
				_la = _input.La(1);
				do {
					State = 24;
					_localctx._stanza = stanza();
					foreach (KeyValuePair<string, object> pair in _localctx._stanza.Values) {
						_localctx.Values[pair.Key] = pair.Value;
					}
					State = 29;
					_errHandler.Sync(this);
					_la = _input.La(1);
				} while ( _la==STARTGRAPHICS || _la==STARTNAMES );
				State = 31;
				Match(EOF);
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

		[RuleVersion(0)]
		public StanzaContext stanza() {
			StanzaContext _localctx = new StanzaContext(_ctx, State);
			EnterRule(_localctx, 2, RULE_stanza);
			try {
				State = 39;
				_errHandler.Sync(this);
				switch (_input.La(1)) {
				case STARTNAMES:
					EnterOuterAlt(_localctx, 1);
					State = 33;
					_localctx._nameAndData = nameAndData();
					_localctx.Values = _localctx._nameAndData.Values;
					break;
				case STARTGRAPHICS:
					EnterOuterAlt(_localctx, 2);
					State = 36;
					_localctx._charts = charts();
					_localctx.Values = _localctx._charts.Values;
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

		[RuleVersion(0)]
		public NameAndDataContext nameAndData() {
			NameAndDataContext _localctx = new NameAndDataContext(_ctx, State);
			EnterRule(_localctx, 4, RULE_nameAndData);
			try {
				State = 50;
				_errHandler.Sync(this);
				switch (Interpreter.AdaptivePredict(_input, 2, _ctx)) {
				case 1:
					EnterOuterAlt(_localctx, 1);
					State = 41;
					_localctx._nameAndValues = nameAndValues();
					State = 42;
					_localctx._dataAndValues = dataAndValues();
					State = 43;
					_localctx._titleAndValues = titleAndValues();
					_localctx.Values = CoalesceNamesAndValues(_localctx._nameAndValues.Names, _localctx._dataAndValues.Values, _localctx._titleAndValues.Titles);
					break;
				case 2:
					EnterOuterAlt(_localctx, 2);
					State = 46;
					_localctx._nameAndValues = nameAndValues();
					State = 47;
					_localctx._dataAndValues = dataAndValues();
					_localctx.Values = CoalesceNamesAndValues(_localctx._nameAndValues.Names, _localctx._dataAndValues.Values, null);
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

		[RuleVersion(0)]
		public ChartsContext charts() {
			ChartsContext _localctx = new ChartsContext(_ctx, State);
			EnterRule(_localctx, 6, RULE_charts);
			_localctx.Values = new Dictionary<string, object>();
			int _la;
			try {
				EnterOuterAlt(_localctx, 1);
				State = 52;
				Match(STARTGRAPHICS);
				State = 58;
				_errHandler.Sync(this);
				_la = _input.La(1);
				while (_la==STRING) {
					State = 53;
					_localctx._chartRow = chartRow();
					foreach (KeyValuePair<string, object> pair in _localctx._chartRow.Values) {
						_localctx.Values[pair.Key] = pair.Value;
					}
					State = 60;
					_errHandler.Sync(this);
					_la = _input.La(1);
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

		[RuleVersion(0)]
		public ChartRowContext chartRow() {
			ChartRowContext _localctx = new ChartRowContext(_ctx, State);
			EnterRule(_localctx, 8, RULE_chartRow);
			_localctx.Values = new Dictionary<string, object>();
			try {
				State = 69;
				_errHandler.Sync(this);
				switch (Interpreter.AdaptivePredict(_input, 4, _ctx)) {
				case 1:
					EnterOuterAlt(_localctx, 1);
					State = 61;
					_localctx._STRING = Match(STRING);
					State = 62;
					Match(EQUALS);
					State = 63;
					_localctx._path = path();
					_localctx.Values.Add(ToStringBody(_localctx._STRING != null ? _localctx._STRING.Text : null), PathToChart(_localctx._path.Path));
					break;
				case 2:
					EnterOuterAlt(_localctx, 2);
					State = 66;
					_localctx._path = path();
					_localctx.Values.Add(PathToName(_localctx._path.Path), PathToChart(_localctx._path.Path));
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

		[RuleVersion(0)]
		public PathContext path() {
			PathContext _localctx = new PathContext(_ctx, State);
			EnterRule(_localctx, 10, RULE_path);
			try {
				EnterOuterAlt(_localctx, 1);
				State = 71;
				_localctx._STRING = Match(STRING);
				_localctx.Path = ToStringBody(_localctx._STRING != null ? _localctx._STRING.Text : null);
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

		[RuleVersion(0)]
		public NameAndValuesContext nameAndValues() {
			NameAndValuesContext _localctx = new NameAndValuesContext(_ctx, State);
			EnterRule(_localctx, 12, RULE_nameAndValues);
			int _la;
			try {
				EnterOuterAlt(_localctx, 1);
				State = 74;
				Match(STARTNAMES);
				_localctx.Names = new List<string>();
				State = 80;
				_errHandler.Sync(this);
				_la = _input.La(1);
				while (_la==IDENTIFIER) {
					State = 76;
					_localctx._IDENTIFIER = Match(IDENTIFIER);
					_localctx.Names.Add(_localctx._IDENTIFIER != null ? _localctx._IDENTIFIER.Text : null);
					State = 82;
					_errHandler.Sync(this);
					_la = _input.La(1);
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

		[RuleVersion(0)]
		public DataAndValuesContext dataAndValues() {
			DataAndValuesContext _localctx = new DataAndValuesContext(_ctx, State);
			EnterRule(_localctx, 14, RULE_dataAndValues);
			int _la;
			try {
				EnterOuterAlt(_localctx, 1);
				State = 83;
				Match(STARTDATA);
				_localctx.Values = new List<object>();
				State = 90;
				_errHandler.Sync(this);
				_la = _input.La(1);
				while ((_la & ~0x3f) == 0 && ((1L << _la) & ((1L << INTEGER) | (1L << FLOAT) | (1L << NA) | (1L << STARTVECTOR) | (1L << STRING))) != 0) {
					State = 85;
					_localctx._expression = expression();
					_localctx.Values.Add(_localctx._expression.Value);
					State = 92;
					_errHandler.Sync(this);
					_la = _input.La(1);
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

		[RuleVersion(0)]
		public TitleAndValuesContext titleAndValues() {
			TitleAndValuesContext _localctx = new TitleAndValuesContext(_ctx, State);
			EnterRule(_localctx, 16, RULE_titleAndValues);
			int _la;
			try {
				EnterOuterAlt(_localctx, 1);
				State = 93;
				Match(STARTTITLES);
				_localctx.Titles = new List<string>();
				State = 99;
				_errHandler.Sync(this);
				_la = _input.La(1);
				while (_la==STRING) {
					State = 95;
					_localctx._STRING = Match(STRING);
					_localctx.Titles.Add(ToStringBody(_localctx._STRING != null ? _localctx._STRING.Text : null));
					State = 101;
					_errHandler.Sync(this);
					_la = _input.La(1);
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

		[RuleVersion(0)]
		public ExpressionContext expression() {
			ExpressionContext _localctx = new ExpressionContext(_ctx, State);
			EnterRule(_localctx, 18, RULE_expression);
			try {
				State = 108;
				_errHandler.Sync(this);
				switch (_input.La(1)) {
				case INTEGER:
				case FLOAT:
				case NA:
				case STRING:
					EnterOuterAlt(_localctx, 1);
					State = 102;
					_localctx._term = term();
					_localctx.Value = _localctx._term.Value;
					break;
				case STARTVECTOR:
					EnterOuterAlt(_localctx, 2);
					State = 105;
					_localctx._vector = vector();
					_localctx.Value = _localctx._vector.Terms;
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

		[RuleVersion(0)]
		public TermContext term() {
			TermContext _localctx = new TermContext(_ctx, State);
			EnterRule(_localctx, 20, RULE_term);
			try {
				State = 118;
				_errHandler.Sync(this);
				switch (_input.La(1)) {
				case INTEGER:
					EnterOuterAlt(_localctx, 1);
					State = 110;
					_localctx._INTEGER = Match(INTEGER);
					_localctx.Value = int.Parse(_localctx._INTEGER != null ? _localctx._INTEGER.Text : null, CultureInfo.InvariantCulture);
					break;
				case FLOAT:
					EnterOuterAlt(_localctx, 2);
					State = 112;
					_localctx._FLOAT = Match(FLOAT);
					_localctx.Value = double.Parse(_localctx._FLOAT != null ? _localctx._FLOAT.Text : null, CultureInfo.InvariantCulture);
					break;
				case STRING:
					EnterOuterAlt(_localctx, 3);
					State = 114;
					_localctx._STRING = Match(STRING);
					_localctx.Value = ToStringBody(_localctx._STRING != null ? _localctx._STRING.Text : null);
					break;
				case NA:
					EnterOuterAlt(_localctx, 4);
					State = 116;
					Match(NA);
					_localctx.Value = null;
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

		[RuleVersion(0)]
		public VectorContext vector() {
			VectorContext _localctx = new VectorContext(_ctx, State);
			EnterRule(_localctx, 22, RULE_vector);
			int _la;
			try {
				EnterOuterAlt(_localctx, 1);
				State = 120;
				Match(STARTVECTOR);
				_localctx.Terms = new List<object>();
				State = 129;
				_errHandler.Sync(this);
				_la = _input.La(1);
				while ((_la & ~0x3f) == 0 && ((1L << _la) & ((1L << INTEGER) | (1L << FLOAT) | (1L << NA) | (1L << STRING))) != 0) {
					State = 122;
					_localctx._term = term();
					_localctx.Terms.Add(_localctx._term.Value);
					State = 125;
					_errHandler.Sync(this);
					_la = _input.La(1);
					if (_la==COMMA) {
						State = 124;
						Match(COMMA);
					}
					State = 131;
					_errHandler.Sync(this);
					_la = _input.La(1);
				}
				State = 132;
				Match(RPAREN);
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

		public static readonly string[] ruleNames = {
			"compileUnit", "stanza", "nameAndData", "charts", "chartRow", "path", "nameAndValues", 
			"dataAndValues", "titleAndValues", "expression", "term", "vector"
		};

		private static readonly string[] _LiteralNames = {
			null, null, null, "','", null, null, "'='", "'('", null, "')'"
		};
		private static readonly string[] _SymbolicNames = {
			null, "INTEGER", "FLOAT", "COMMA", "DIRSEP", "DRIVE", "EQUALS", "LPAREN", 
			"NA", "RPAREN", "STARTDATA", "STARTGRAPHICS", "STARTNAMES", "STARTTITLES", 
			"STARTVECTOR", "IDENTIFIER", "WS", "STRING"
		};
		public static readonly IVocabulary DefaultVocabulary = new Vocabulary(_LiteralNames, _SymbolicNames);

		[System.Obsolete("Use Vocabulary instead.")]
		public static readonly string[] tokenNames = GenerateTokenNames(DefaultVocabulary, _SymbolicNames.Length);

		public static readonly string _serializedATN = "";
		public static ATN _ATN =>
			new ATNDeserializer().Deserialize(_serializedATN.ToCharArray());

		#region Public Types
		public class CompileUnitContext : ParserRuleContext {
			public Dictionary<string, object> Values;
			public StanzaContext _stanza;
			public ITerminalNode Eof() { return GetToken(RResultsParser.Eof, 0); }
			public StanzaContext[] stanza() {
				return GetRuleContexts<StanzaContext>();
			}
			public StanzaContext stanza(int i) {
				return GetRuleContext<StanzaContext>(i);
			}
			public CompileUnitContext( ParserRuleContext parent, int invokingState )
				: base( parent, invokingState )
			{
			}
			public override int RuleIndex { get { return RULE_compileUnit; } }
			public override void EnterRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.EnterCompileUnit( this );
			}
			public override void ExitRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.ExitCompileUnit( this );
			}
			public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
				IRResultsVisitor<TResult> typedVisitor = visitor as IRResultsVisitor<TResult>;
				if (typedVisitor != null) return typedVisitor.VisitCompileUnit(this);
				else return visitor.VisitChildren(this);
			}
		}

		public class StanzaContext : ParserRuleContext {
			public Dictionary<string, object> Values;
			public NameAndDataContext _nameAndData;
			public ChartsContext _charts;
			public NameAndDataContext nameAndData() {
				return GetRuleContext<NameAndDataContext>(0);
			}
			public ChartsContext charts() {
				return GetRuleContext<ChartsContext>(0);
			}
			public StanzaContext( ParserRuleContext parent, int invokingState )
				: base( parent, invokingState )
			{
			}
			public override int RuleIndex { get { return RULE_stanza; } }
			public override void EnterRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.EnterStanza( this );
			}
			public override void ExitRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.ExitStanza( this );
			}
			public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
				IRResultsVisitor<TResult> typedVisitor = visitor as IRResultsVisitor<TResult>;
				if (typedVisitor != null) return typedVisitor.VisitStanza(this);
				else return visitor.VisitChildren(this);
			}
		}

		public class NameAndDataContext : ParserRuleContext {
			public Dictionary<string, object> Values;
			public NameAndValuesContext _nameAndValues;
			public DataAndValuesContext _dataAndValues;
			public TitleAndValuesContext _titleAndValues;
			public NameAndValuesContext nameAndValues() {
				return GetRuleContext<NameAndValuesContext>(0);
			}
			public DataAndValuesContext dataAndValues() {
				return GetRuleContext<DataAndValuesContext>(0);
			}
			public TitleAndValuesContext titleAndValues() {
				return GetRuleContext<TitleAndValuesContext>(0);
			}
			public NameAndDataContext( ParserRuleContext parent, int invokingState )
				: base( parent, invokingState )
			{
			}
			public override int RuleIndex { get { return RULE_nameAndData; } }
			public override void EnterRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.EnterNameAndData( this );
			}
			public override void ExitRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.ExitNameAndData( this );
			}
			public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
				IRResultsVisitor<TResult> typedVisitor = visitor as IRResultsVisitor<TResult>;
				if (typedVisitor != null) return typedVisitor.VisitNameAndData(this);
				else return visitor.VisitChildren(this);
			}
		}

		public class ChartsContext : ParserRuleContext {
			public Dictionary<string, object> Values;
			public ChartRowContext _chartRow;
			public ITerminalNode STARTGRAPHICS() { return GetToken(RResultsParser.STARTGRAPHICS, 0); }
			public ChartRowContext[] chartRow() {
				return GetRuleContexts<ChartRowContext>();
			}
			public ChartRowContext chartRow(int i) {
				return GetRuleContext<ChartRowContext>(i);
			}
			public ChartsContext( ParserRuleContext parent, int invokingState )
				: base( parent, invokingState )
			{
			}
			public override int RuleIndex { get { return RULE_charts; } }
			public override void EnterRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.EnterCharts( this );
			}
			public override void ExitRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.ExitCharts( this );
			}
			public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
				IRResultsVisitor<TResult> typedVisitor = visitor as IRResultsVisitor<TResult>;
				if (typedVisitor != null) return typedVisitor.VisitCharts(this);
				else return visitor.VisitChildren(this);
			}
		}

		public class ChartRowContext : ParserRuleContext {
			public Dictionary<string, object> Values;
			public IToken _STRING;
			public PathContext _path;
			public ITerminalNode STRING() { return GetToken(RResultsParser.STRING, 0); }
			public ITerminalNode EQUALS() { return GetToken(RResultsParser.EQUALS, 0); }
			public PathContext path() {
				return GetRuleContext<PathContext>(0);
			}
			public ChartRowContext( ParserRuleContext parent, int invokingState )
				: base( parent, invokingState )
			{
			}
			public override int RuleIndex { get { return RULE_chartRow; } }
			public override void EnterRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.EnterChartRow( this );
			}
			public override void ExitRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.ExitChartRow( this );
			}
			public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
				IRResultsVisitor<TResult> typedVisitor = visitor as IRResultsVisitor<TResult>;
				if (typedVisitor != null) return typedVisitor.VisitChartRow(this);
				else return visitor.VisitChildren(this);
			}
		}

		public class PathContext : ParserRuleContext {
			public string Path;
			public IToken _STRING;
			public ITerminalNode STRING() { return GetToken(RResultsParser.STRING, 0); }
			public PathContext( ParserRuleContext parent, int invokingState )
				: base( parent, invokingState )
			{
			}
			public override int RuleIndex { get { return RULE_path; } }
			public override void EnterRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.EnterPath( this );
			}
			public override void ExitRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.ExitPath( this );
			}
			public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
				IRResultsVisitor<TResult> typedVisitor = visitor as IRResultsVisitor<TResult>;
				if (typedVisitor != null) return typedVisitor.VisitPath(this);
				else return visitor.VisitChildren(this);
			}
		}

		public class NameAndValuesContext : ParserRuleContext {
			public List<string> Names;
			public IToken _IDENTIFIER;
			public ITerminalNode STARTNAMES() { return GetToken(RResultsParser.STARTNAMES, 0); }
			public ITerminalNode[] IDENTIFIER() { return GetTokens(RResultsParser.IDENTIFIER); }
			public ITerminalNode IDENTIFIER(int i) {
				return GetToken(RResultsParser.IDENTIFIER, i);
			}
			public NameAndValuesContext( ParserRuleContext parent, int invokingState )
				: base( parent, invokingState )
			{
			}
			public override int RuleIndex { get { return RULE_nameAndValues; } }
			public override void EnterRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.EnterNameAndValues( this );
			}
			public override void ExitRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.ExitNameAndValues( this );
			}
			public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
				IRResultsVisitor<TResult> typedVisitor = visitor as IRResultsVisitor<TResult>;
				if (typedVisitor != null) return typedVisitor.VisitNameAndValues(this);
				else return visitor.VisitChildren(this);
			}
		}

		public class DataAndValuesContext : ParserRuleContext {
			public List<object> Values;
			public ExpressionContext _expression;
			public ITerminalNode STARTDATA() { return GetToken(RResultsParser.STARTDATA, 0); }
			public ExpressionContext[] expression() {
				return GetRuleContexts<ExpressionContext>();
			}
			public ExpressionContext expression(int i) {
				return GetRuleContext<ExpressionContext>(i);
			}
			public DataAndValuesContext( ParserRuleContext parent, int invokingState )
				: base( parent, invokingState )
			{
			}
			public override int RuleIndex { get { return RULE_dataAndValues; } }
			public override void EnterRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.EnterDataAndValues( this );
			}
			public override void ExitRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.ExitDataAndValues( this );
			}
			public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
				IRResultsVisitor<TResult> typedVisitor = visitor as IRResultsVisitor<TResult>;
				if (typedVisitor != null) return typedVisitor.VisitDataAndValues(this);
				else return visitor.VisitChildren(this);
			}
		}

		public class TitleAndValuesContext : ParserRuleContext {
			public List<string> Titles;
			public IToken _STRING;
			public ITerminalNode STARTTITLES() { return GetToken(RResultsParser.STARTTITLES, 0); }
			public ITerminalNode[] STRING() { return GetTokens(RResultsParser.STRING); }
			public ITerminalNode STRING(int i) {
				return GetToken(RResultsParser.STRING, i);
			}
			public TitleAndValuesContext( ParserRuleContext parent, int invokingState )
				: base( parent, invokingState )
			{
			}
			public override int RuleIndex { get { return RULE_titleAndValues; } }
			public override void EnterRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.EnterTitleAndValues( this );
			}
			public override void ExitRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.ExitTitleAndValues( this );
			}
			public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
				IRResultsVisitor<TResult> typedVisitor = visitor as IRResultsVisitor<TResult>;
				if (typedVisitor != null) return typedVisitor.VisitTitleAndValues(this);
				else return visitor.VisitChildren(this);
			}
		}

		public class ExpressionContext : ParserRuleContext {
			public object Value;
			public TermContext _term;
			public VectorContext _vector;
			public TermContext term() {
				return GetRuleContext<TermContext>(0);
			}
			public VectorContext vector() {
				return GetRuleContext<VectorContext>(0);
			}
			public ExpressionContext( ParserRuleContext parent, int invokingState )
				: base( parent, invokingState )
			{
			}
			public override int RuleIndex { get { return RULE_expression; } }
			public override void EnterRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.EnterExpression( this );
			}
			public override void ExitRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.ExitExpression( this );
			}
			public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
				IRResultsVisitor<TResult> typedVisitor = visitor as IRResultsVisitor<TResult>;
				if (typedVisitor != null) return typedVisitor.VisitExpression(this);
				else return visitor.VisitChildren(this);
			}
		}

		public class TermContext : ParserRuleContext {
			public object Value;
			public IToken _INTEGER;
			public IToken _FLOAT;
			public IToken _STRING;
			public ITerminalNode INTEGER() { return GetToken(RResultsParser.INTEGER, 0); }
			public ITerminalNode FLOAT() { return GetToken(RResultsParser.FLOAT, 0); }
			public ITerminalNode STRING() { return GetToken(RResultsParser.STRING, 0); }
			public ITerminalNode NA() { return GetToken(RResultsParser.NA, 0); }
			public TermContext( ParserRuleContext parent, int invokingState )
				: base( parent, invokingState )
			{
			}
			public override int RuleIndex { get { return RULE_term; } }
			public override void EnterRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.EnterTerm( this );
			}
			public override void ExitRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.ExitTerm( this );
			}
			public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
				IRResultsVisitor<TResult> typedVisitor = visitor as IRResultsVisitor<TResult>;
				if (typedVisitor != null) return typedVisitor.VisitTerm(this);
				else return visitor.VisitChildren(this);
			}
		}

		public class VectorContext : ParserRuleContext {
			public List<object> Terms;
			public TermContext _term;
			public ITerminalNode STARTVECTOR() { return GetToken(RResultsParser.STARTVECTOR, 0); }
			public ITerminalNode RPAREN() { return GetToken(RResultsParser.RPAREN, 0); }
			public TermContext[] term() {
				return GetRuleContexts<TermContext>();
			}
			public TermContext term(int i) {
				return GetRuleContext<TermContext>(i);
			}
			public ITerminalNode[] COMMA() { return GetTokens(RResultsParser.COMMA); }
			public ITerminalNode COMMA(int i) {
				return GetToken(RResultsParser.COMMA, i);
			}
			public VectorContext( ParserRuleContext parent, int invokingState )
				: base( parent, invokingState )
			{
			}
			public override int RuleIndex { get { return RULE_vector; } }
			public override void EnterRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.EnterVector( this );
			}
			public override void ExitRule( IParseTreeListener listener ) {
				IRResultsListener typedListener = listener as IRResultsListener;
				if ( typedListener != null ) typedListener.ExitVector( this );
			}
			public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
				IRResultsVisitor<TResult> typedVisitor = visitor as IRResultsVisitor<TResult>;
				if (typedVisitor != null) return typedVisitor.VisitVector(this);
				else return visitor.VisitChildren(this);
			}
		}
		#endregion
	}
} // namespace AlriMex.R
