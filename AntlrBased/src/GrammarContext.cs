public partial class GrammarContext : GrammarParserBase {
	public partial class ErrorContext : ParserContextBase {
		public ErrorContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		/// <summary>
		/// RuleIndex is a fixed number, 60 for ErrorContext. The context classes in this file
		/// return 60 through 92 in the order they are declared, and no two of them share a value.
		/// </summary>
		public override int RuleIndex { get { return 60; } }
	}

	public class StatementContext2 : ParserContextBase {
		/// <summary>
		/// DebuggerNonUserCode tells the .NET debugger to treat this accessor as non-user code, so
		/// stepping with Just My Code enabled passes over it. Every generated accessor in this file
		/// carries the same attribute.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public ExpressionContext2[] expression2() {
			// Returns every ExpressionContext2 child that the base class holds for this node. The
			// indexed overload below picks one of the same children by position.
			return GetRuleContexts<ExpressionContext2>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ExpressionContext2 expression2(int i) {
			// The index goes straight to the base lookup with no range check here. With i = 0 you
			// get the first ExpressionContext2 child, and with i = 2 the third.
			return GetRuleContext<ExpressionContext2>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] PIPE() { return GetTokens(22); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode PIPE(int i) {
			return GetToken(22, i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] NEWLINE() { return GetTokens(5); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode NEWLINE(int i) {
			return GetToken(5, i);
		}
		/// <summary>
		/// The constructor hands parent and invokingState unchanged to ParserContextBase and does
		/// nothing else. Every context constructor in this file has this shape.
		/// </summary>
		public StatementContext2(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 61; } }
	}

	/// <summary>
	/// ExpressionContext2 returns its TermContext children and its BinaryOperatorContext children
	/// as two separate arrays. Nothing on this class links a given operator to the terms around it.
	/// </summary>
	public class ExpressionContext2 : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TermContext[] term() {
			return GetRuleContexts<TermContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TermContext term(int i) {
			return GetRuleContext<TermContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public BinaryOperatorContext[] binaryOperator() {
			return GetRuleContexts<BinaryOperatorContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public BinaryOperatorContext binaryOperator(int i) {
			return GetRuleContext<BinaryOperatorContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] NEWLINE() { return GetTokens(5); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode NEWLINE(int i) {
			return GetToken(5, i);
		}
		public ExpressionContext2(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		/// <summary>
		/// Rule number 62 follows StatementContext2's 61. This keeps the consecutive sequence that
		/// the classes in this file share.
		/// </summary>
		public override int RuleIndex { get { return 62; } }
	}

	/// <summary>
	/// TermContext pairs a list of FactorContext children with a single UnaryOperatorContext, plus
	/// the usual NEWLINE token getters.
	/// </summary>
	public class TermContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public FactorContext[] factor() {
			return GetRuleContexts<FactorContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public FactorContext factor(int i) {
			return GetRuleContext<FactorContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public UnaryOperatorContext unaryOperator() {
			// The index is fixed at 0, so this getter can reach only the first
			// UnaryOperatorContext child. No overload is offered for any later ones.
			return GetRuleContext<UnaryOperatorContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] NEWLINE() { return GetTokens(5); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode NEWLINE(int i) {
			return GetToken(5, i);
		}
		public TermContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 63; } }
	}

	/// <summary>
	/// FactorContext mixes list getters for CallContext and MemberAccessContext with single,
	/// index-0 getters for CastContext and IdentifierContext.
	/// </summary>
	public class FactorContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public CallContext[] call() {
			return GetRuleContexts<CallContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public CallContext call(int i) {
			return GetRuleContext<CallContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public CastContext cast() {
			// The cast is read at position 0, so only the first CastContext child is reachable
			// from here.
			return GetRuleContext<CastContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public IdentifierContext identifier() {
			return GetRuleContext<IdentifierContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public MemberAccessContext[] memberAccess() {
			return GetRuleContexts<MemberAccessContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public MemberAccessContext memberAccess(int i) {
			return GetRuleContext<MemberAccessContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] NEWLINE() { return GetTokens(5); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode NEWLINE(int i) {
			return GetToken(5, i);
		}
		public FactorContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 64; } }
	}

	/// <summary>
	/// CallContext collects ArgumentContext children and the DOT tokens between them as separate
	/// arrays. It also carries NEWLINE getters like its neighbours.
	/// </summary>
	public class CallContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public ArgumentContext[] argument() {
			return GetRuleContexts<ArgumentContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ArgumentContext argument(int i) {
			return GetRuleContext<ArgumentContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] DOT() { return GetTokens(42); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode DOT(int i) {
			return GetToken(42, i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] NEWLINE() { return GetTokens(5); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode NEWLINE(int i) {
			return GetToken(5, i);
		}
		public CallContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 65; } }
	}

	/// <summary>
	/// ArgumentContext offers ListContext and PrimaryContext children as two independent lists. A
	/// caller has to check both to see everything under one argument.
	/// </summary>
	public class ArgumentContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public ListContext[] list() {
			return GetRuleContexts<ListContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ListContext list(int i) {
			return GetRuleContext<ListContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public PrimaryContext[] primary() {
			return GetRuleContexts<PrimaryContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public PrimaryContext primary(int i) {
			return GetRuleContext<PrimaryContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] NEWLINE() { return GetTokens(5); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode NEWLINE(int i) {
			return GetToken(5, i);
		}
		public ArgumentContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 66; } }
	}

	/// <summary>
	/// ListContext begins a chain of nested layers: ListContext holds ItemContext, ItemContext
	/// holds FieldContext, FieldContext holds ValueContext2, and ValueContext2 holds BlockContext.
	/// Each layer also exposes its own separator list or separator tokens.
	/// </summary>
	public class ListContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public ItemContext[] item() {
			return GetRuleContexts<ItemContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ItemContext item(int i) {
			return GetRuleContext<ItemContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] COLON() { return GetTokens(35); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode COLON(int i) {
			return GetToken(35, i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] NEWLINE() { return GetTokens(5); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode NEWLINE(int i) {
			return GetToken(5, i);
		}
		public ListContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 67; } }
	}

	/// <summary>
	/// ItemContext returns FieldContext children and ItemSeparatorContext children as separate
	/// arrays, one level below ListContext.
	/// </summary>
	public class ItemContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public FieldContext[] field() {
			return GetRuleContexts<FieldContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public FieldContext field(int i) {
			return GetRuleContext<FieldContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ItemSeparatorContext[] itemSeparator() {
			return GetRuleContexts<ItemSeparatorContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ItemSeparatorContext itemSeparator(int i) {
			return GetRuleContext<ItemSeparatorContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] NEWLINE() { return GetTokens(5); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode NEWLINE(int i) {
			return GetToken(5, i);
		}
		public ItemContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 68; } }
	}

	/// <summary>
	/// FieldContext holds ValueContext2 children and FieldSeparatorContext children, one level
	/// below ItemContext.
	/// </summary>
	public class FieldContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public ValueContext2[] value2() {
			return GetRuleContexts<ValueContext2>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ValueContext2 value2(int i) {
			return GetRuleContext<ValueContext2>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public FieldSeparatorContext[] fieldSeparator() {
			return GetRuleContexts<FieldSeparatorContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public FieldSeparatorContext fieldSeparator(int i) {
			return GetRuleContext<FieldSeparatorContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] NEWLINE() { return GetTokens(5); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode NEWLINE(int i) {
			return GetToken(5, i);
		}
		public FieldContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 69; } }
	}

	/// <summary>
	/// ValueContext2 holds BlockContext children and ValueSeparatorContext children. It is the last
	/// layer of the nested chain that begins at ListContext.
	/// </summary>
	public class ValueContext2 : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public BlockContext[] block() {
			return GetRuleContexts<BlockContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public BlockContext block(int i) {
			return GetRuleContext<BlockContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ValueSeparatorContext[] valueSeparator() {
			return GetRuleContexts<ValueSeparatorContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ValueSeparatorContext valueSeparator(int i) {
			return GetRuleContext<ValueSeparatorContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] NEWLINE() { return GetTokens(5); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode NEWLINE(int i) {
			return GetToken(5, i);
		}
		public ValueContext2(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 70; } }
	}

	/// <summary>
	/// BlockContext has one ClauseContext and a list of BlockSuffixContext. Unlike the layers above
	/// it, it declares no NEWLINE getters.
	/// </summary>
	public class BlockContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public ClauseContext clause() {
			return GetRuleContext<ClauseContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public BlockSuffixContext[] blockSuffix() {
			return GetRuleContexts<BlockSuffixContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public BlockSuffixContext blockSuffix(int i) {
			return GetRuleContext<BlockSuffixContext>(i);
		}
		public BlockContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 71; } }
	}

	/// <summary>
	/// ClauseContext exposes a single PrimaryContext2 and a single PrefixContext, each read at
	/// position 0, plus a list of PostfixContext children.
	/// </summary>
	public class ClauseContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public PrimaryContext2 primary2() {
			return GetRuleContext<PrimaryContext2>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public PrefixContext prefix() {
			return GetRuleContext<PrefixContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public PostfixContext[] postfix() {
			return GetRuleContexts<PostfixContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public PostfixContext postfix(int i) {
			return GetRuleContext<PostfixContext>(i);
		}
		public ClauseContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 72; } }
	}

	/// <summary>
	/// PrimaryContext2 declares thirteen single-child rule getters and one token getter, AT. Each
	/// reads position 0 of a different child type, so a caller can ask several of them in turn on
	/// the same node.
	/// </summary>
	public class PrimaryContext2 : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public NameContext name() {
			return GetRuleContext<NameContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public OperatorContext @operator() {
			return GetRuleContext<OperatorContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public SuffixContext suffix() {
			return GetRuleContext<SuffixContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ArrayContext array() {
			return GetRuleContext<ArrayContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ObjectContext @object() {
			return GetRuleContext<ObjectContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public SubqueryContext subquery() {
			return GetRuleContext<SubqueryContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public CaseContext @case() {
			return GetRuleContext<CaseContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ExistsContext exists() {
			return GetRuleContext<ExistsContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public CountContext count() {
			return GetRuleContext<CountContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public AggregateContext aggregate() {
			return GetRuleContext<AggregateContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ParenthesizedContext parenthesized() {
			return GetRuleContext<ParenthesizedContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public PrimaryContext primary() {
			return GetRuleContext<PrimaryContext>(0);
		}
		/// <summary>
		/// AT reads token type 63 at position 0, so only the first such token is visible. There is
		/// no array overload for it.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode AT() { return GetToken(63, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public AssignmentContext assignment() {
			return GetRuleContext<AssignmentContext>(0);
		}
		public PrimaryContext2(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 73; } }
	}

	/// <summary>
	/// NameContext offers LBRACKET (type 9) and RBRACKET (type 10) token getters and one
	/// QualifiedNameContext child.
	/// </summary>
	public class NameContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode LBRACKET() { return GetToken(9, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public QualifiedNameContext qualifiedName() {
			return GetRuleContext<QualifiedNameContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode RBRACKET() { return GetToken(10, 0); }
		public NameContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 74; } }
	}

	/// <summary>
	/// QueryContext holds at most one reachable OrderContext and one reachable FilterContext, both
	/// read at index 0, plus every SelectContext child as a list.
	/// </summary>
	public class QueryContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public OrderContext order() {
			return GetRuleContext<OrderContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public FilterContext filter() {
			return GetRuleContext<FilterContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public SelectContext[] select() {
			return GetRuleContexts<SelectContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public SelectContext select(int i) {
			return GetRuleContext<SelectContext>(i);
		}
		public QueryContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 75; } }
	}

	/// <summary>
	/// SelectContext combines a single SuffixContext, a list of ExpressionContext (not
	/// ExpressionContext2) and a DISTINCT token of type 142.
	/// </summary>
	public class SelectContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public SuffixContext suffix() {
			return GetRuleContext<SuffixContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ExpressionContext[] expression() {
			return GetRuleContexts<ExpressionContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ExpressionContext expression(int i) {
			return GetRuleContext<ExpressionContext>(i);
		}
		/// <summary>
		/// DISTINCT has only a position-0 getter. A second DISTINCT token under the same node would
		/// not be reachable through it.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode DISTINCT() { return GetToken(142, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] NEWLINE() { return GetTokens(5); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode NEWLINE(int i) {
			return GetToken(5, i);
		}
		public SelectContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 76; } }
	}

	/// <summary>
	/// JoinContext holds QualifiedNameContext children and COMMA tokens (type 8), along with single
	/// LBRACE (11) and RBRACE (12) getters. It has no NEWLINE getters.
	/// </summary>
	public class JoinContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode LBRACE() { return GetToken(11, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode RBRACE() { return GetToken(12, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public QualifiedNameContext[] qualifiedName() {
			return GetRuleContexts<QualifiedNameContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public QualifiedNameContext qualifiedName(int i) {
			return GetRuleContext<QualifiedNameContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] COMMA() { return GetTokens(8); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode COMMA(int i) {
			return GetToken(8, i);
		}
		public JoinContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 77; } }
	}

	/// <summary>
	/// FilterContext reuses token types 9 and 10 for its bracket getters, the same numbers
	/// NameContext uses, and collects GroupContext children with their COMMA tokens.
	/// </summary>
	public class FilterContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode LBRACKET() { return GetToken(9, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode RBRACKET() { return GetToken(10, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public GroupContext[] group() {
			return GetRuleContexts<GroupContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public GroupContext group(int i) {
			return GetRuleContext<GroupContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] COMMA() { return GetTokens(8); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode COMMA(int i) {
			return GetToken(8, i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] NEWLINE() { return GetTokens(5); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode NEWLINE(int i) {
			return GetToken(5, i);
		}
		public FilterContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 78; } }
	}

	/// <summary>
	/// OrderContext exposes the ORDER (43), BY (44) and END (41) keyword tokens at position 0, and
	/// the SortKeyContext children with their COMMA and NEWLINE tokens as lists.
	/// </summary>
	public class OrderContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode ORDER() { return GetToken(43, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public SortKeyContext[] sortKey() {
			return GetRuleContexts<SortKeyContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public SortKeyContext sortKey(int i) {
			return GetRuleContext<SortKeyContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode BY() { return GetToken(44, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] NEWLINE() { return GetTokens(5); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode NEWLINE(int i) {
			return GetToken(5, i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] COMMA() { return GetTokens(8); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode COMMA(int i) {
			return GetToken(8, i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode END() { return GetToken(41, 0); }
		public OrderContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 79; } }
	}

	/// <summary>
	/// SortKeyContext offers an IdentifierContext, a RangeContext and an ASTERISK token of type 15,
	/// each as a single position-0 getter.
	/// </summary>
	public class SortKeyContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public IdentifierContext identifier() {
			return GetRuleContext<IdentifierContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public RangeContext range() {
			return GetRuleContext<RangeContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode ASTERISK() { return GetToken(15, 0); }
		public SortKeyContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 80; } }
	}

	/// <summary>
	/// RangeContext exposes only a list of SeparatorContext children and no tokens of its own.
	/// </summary>
	public class RangeContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public SeparatorContext[] separator() {
			return GetRuleContexts<SeparatorContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public SeparatorContext separator(int i) {
			return GetRuleContext<SeparatorContext>(i);
		}
		public RangeContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 81; } }
	}

	/// <summary>
	/// GroupContext combines a QualifiedNameContext, a PrimaryContext, an EQUALS token (27) and an
	/// ASTERISK token. ASTERISK shares type 15 with SortKeyContext.
	/// </summary>
	public class GroupContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public QualifiedNameContext qualifiedName() {
			return GetRuleContext<QualifiedNameContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public PrimaryContext primary() {
			return GetRuleContext<PrimaryContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode EQUALS() { return GetToken(27, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode ASTERISK() { return GetToken(15, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] NEWLINE() { return GetTokens(5); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode NEWLINE(int i) {
			return GetToken(5, i);
		}
		public GroupContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 82; } }
	}

	/// <summary>
	/// OperatorContext holds one literal child plus position-0 getters for the comparison-style
	/// tokens. Their types are 131, 134 through 139 and 144.
	/// </summary>
	public class OperatorContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode GE() { return GetToken(138, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode LT() { return GetToken(135, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public LiteralContext literal() {
			return GetRuleContext<LiteralContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode LE() { return GetToken(136, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode GT() { return GetToken(137, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode IN() { return GetToken(144, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode EQ() { return GetToken(131, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode LIKE() { return GetToken(139, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode NEQ() { return GetToken(134, 0); }
		public OperatorContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 83; } }
	}

	public class LiteralContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public NumberContext number() {
			return GetRuleContext<NumberContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public StringContext @string() {
			return GetRuleContext<StringContext>(0);
		}
		public LiteralContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 84; } }
	}

	/// <summary>
	/// NumberContext reads NUMBER with the literal type 129 but reads HEX_NUMBER from a
	/// GrammarContext constant. It also returns BooleanContext and NullContext children as lists.
	/// </summary>
	public class NumberContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode NUMBER() { return GetToken(129, 0); }
		/// <summary>
		/// This getter takes its token type from the GrammarContext.HEX_NUMBER constant, so it
		/// follows whatever value that constant holds rather than a number fixed on this line.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode HEX_NUMBER() { return GetToken(GrammarContext.HEX_NUMBER, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public BooleanContext[] boolean() {
			return GetRuleContexts<BooleanContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public BooleanContext boolean(int i) {
			return GetRuleContext<BooleanContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public NullContext[] @null() {
			return GetRuleContexts<NullContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public NullContext @null(int i) {
			return GetRuleContext<NullContext>(i);
		}
		public NumberContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 85; } }
	}

	/// <summary>
	/// StringContext reads STRING with type 130 and VERBATIM_STRING from a constant. It returns
	/// DateContext, TimeContext and NumberContext children, and STRING_PART tokens, as lists.
	/// </summary>
	public class StringContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode STRING() { return GetToken(130, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode VERBATIM_STRING() { return GetToken(GrammarContext.VERBATIM_STRING, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public DateContext[] date() {
			return GetRuleContexts<DateContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public DateContext date(int i) {
			return GetRuleContext<DateContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TimeContext[] time() {
			return GetRuleContexts<TimeContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TimeContext time(int i) {
			return GetRuleContext<TimeContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public NumberContext[] number() {
			return GetRuleContexts<NumberContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public NumberContext number(int i) {
			return GetRuleContext<NumberContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] STRING_PART() { return GetTokens(GrammarContext.STRING_PART); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode STRING_PART(int i) {
			return GetToken(GrammarContext.STRING_PART, i);
		}
		public StringContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 86; } }
	}

	/// <summary>
	/// BooleanContext reads all three of its tokens, TRUE, FALSE and UNKNOWN, from GrammarContext
	/// constants, each at position 0.
	/// </summary>
	public class BooleanContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode TRUE() { return GetToken(GrammarContext.TRUE, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode FALSE() { return GetToken(GrammarContext.FALSE, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode UNKNOWN() { return GetToken(GrammarContext.UNKNOWN, 0); }
		public BooleanContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 87; } }
	}

	/// <summary>
	/// NullContext offers a NULL token from a constant, one QualifiedNameContext and an RPAREN of
	/// type 14.
	/// </summary>
	public class NullContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode NULL() { return GetToken(GrammarContext.NULL, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public QualifiedNameContext qualifiedName() {
			return GetRuleContext<QualifiedNameContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode RPAREN() { return GetToken(14, 0); }
		public NullContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 88; } }
	}

	/// <summary>
	/// DateContext has three token getters, DATE, DATETIME and TIMESTAMP. All three take their type
	/// from GrammarContext constants.
	/// </summary>
	public class DateContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode DATE() { return GetToken(GrammarContext.DATE, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode DATETIME() { return GetToken(GrammarContext.DATETIME, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode TIMESTAMP() { return GetToken(GrammarContext.TIMESTAMP, 0); }
		public DateContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 89; } }
	}

	/// <summary>
	/// TimeContext has the same shape as NullContext: a keyword token from a constant, one
	/// QualifiedNameContext and an RPAREN of type 14.
	/// </summary>
	public class TimeContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode TIME() { return GetToken(GrammarContext.TIME, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public QualifiedNameContext qualifiedName() {
			return GetRuleContext<QualifiedNameContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode RPAREN() { return GetToken(14, 0); }
		public TimeContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 90; } }
	}

	/// <summary>
	/// SuffixContext gathers LPAREN (13) and RPAREN (14), a SuffixBodyContext, an IndexContext, an
	/// ARROW token (33), and lists of StatementContext and NEWLINE.
	/// </summary>
	public class SuffixContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode LPAREN() { return GetToken(13, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public SuffixBodyContext suffixBody() {
			return GetRuleContext<SuffixBodyContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode RPAREN() { return GetToken(14, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public IndexContext index() {
			return GetRuleContext<IndexContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode ARROW() { return GetToken(33, 0); }
		/// <summary>
		/// The list holds StatementContext children, which is a different type from the
		/// StatementContext2 declared near the top of this file.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public StatementContext[] statement() {
			return GetRuleContexts<StatementContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public StatementContext statement(int i) {
			return GetRuleContext<StatementContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] NEWLINE() { return GetTokens(5); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode NEWLINE(int i) {
			return GetToken(5, i);
		}
		public SuffixContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 91; } }
	}

	/// <summary>
	/// IndexContext lists ParameterContext children together with their COMMA (8) and NEWLINE (5)
	/// tokens.
	/// </summary>
	public class IndexContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public ParameterContext[] parameter() {
			return GetRuleContexts<ParameterContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ParameterContext parameter(int i) {
			return GetRuleContext<ParameterContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] COMMA() { return GetTokens(8); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode COMMA(int i) {
			return GetToken(8, i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] NEWLINE() { return GetTokens(5); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode NEWLINE(int i) {
			return GetToken(5, i);
		}
		public IndexContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
		}
		public override int RuleIndex { get { return 92; } }
	}

	public partial class ParameterContext : ParserContextBase {
		/// <summary>
		/// This part of ParameterContext reads ParameterNameContext and ParameterTypeContext, each
		/// at position 0 only.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public ParameterNameContext parameterName() {
			return GetRuleContext<ParameterNameContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ParameterTypeContext parameterType() {
			return GetRuleContext<ParameterTypeContext>(0);
		}
	}
}
