public partial class SourceParser : GrammarParserBase {

	public partial class ModuleContext : ParserContextBase {
		/// <summary>
		/// DebuggerNonUserCode makes the debugger treat the accessor below as non-user code, so
		/// with Just My Code enabled, stepping passes over it. Every accessor in these context
		/// classes carries the same attribute. Eof looks up the child token of type 80 at position
		/// 0, the first such token under this node.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Eof() { return GetToken(80, 0); }
		/// <summary>
		/// From a ModuleContext, a walk descends through Declaration into the declaration,
		/// expression and argument-list classes below, which refer back to one another.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public DeclarationContext Declaration() {
			// Index 0 selects the first DeclarationContext child. This class offers no overload
			// for later ones, unlike the list accessors in ArgumentListContext or
			// StatementListContext.
			return GetRuleContext<DeclarationContext>(0);
		}
		/// <summary>
		/// The constructor passes parent and invokingState unchanged to the base constructor and
		/// adds no state of its own. Every context class below follows the same pattern, so tree
		/// links live in ParserContextBase.
		/// </summary>
		public ModuleContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		/// <summary>
		/// RuleIndex returns a RULE_ constant of SourceParser, letting code that holds only a
		/// ParserContextBase tell which rule produced the node. Each class below overrides it with
		/// its own constant, so a new context class needs a matching constant.
		/// </summary>
		public override int RuleIndex { get { return RULE_module; } }
	}

	/// <summary>
	/// A declaration node exposes one Terminator, one Expression and one Template child.
	/// ExpressionContext leads to ArgumentListContext, whose Arguments are DeclarationContext
	/// again, so these three types can nest inside one another recursively.
	/// </summary>
	public class DeclarationContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminatorContext Terminator() {
			return GetRuleContext<TerminatorContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ExpressionContext Expression() {
			return GetRuleContext<ExpressionContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TemplateContext Template() {
			return GetRuleContext<TemplateContext>(0);
		}
		public DeclarationContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_declaration; } }
	}

	/// <summary>
	/// ExpressionContext reads its tokens by the type numbers 70, 71 and 75. ConditionContext uses
	/// the same three numbers, and BlockContext and DeclaratorContext reuse 70 and 71, so a change
	/// to one of these numbers affects all of those accessors.
	/// </summary>
	public class ExpressionContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Operator() { return GetToken(70, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Separator() { return GetToken(71, 0); }
		/// <summary>
		/// ArgumentList returns the first ArgumentListContext child, the step that leads from an
		/// expression back down to nested declarations.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public ArgumentListContext ArgumentList() {
			return GetRuleContext<ArgumentListContext>(0);
		}
		/// <summary>
		/// Terminator reads token type 75, the same number that ArgumentListContext,
		/// ParameterListContext and ArgsContext read through their Commas accessors. The lookup
		/// goes by number, so the accessor names do not affect which tokens match.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Terminator() { return GetToken(75, 0); }
		public ExpressionContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_expression; } }
	}

	/// <summary>
	/// An argument list is a sequence of DeclarationContext children. Arguments() returns all of
	/// them as an array, and Arguments(i) returns one by index: with three such children,
	/// Arguments(2) is the last and Arguments().Length is 3.
	/// </summary>
	public class ArgumentListContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public DeclarationContext[] Arguments() {
			return GetRuleContexts<DeclarationContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public DeclarationContext Arguments(int i) {
			return GetRuleContext<DeclarationContext>(i);
		}
		/// <summary>
		/// Commas() returns every child token of type 75 as an array. Commas(i) indexes the same
		/// tokens, so Commas(0) is the first element of what Commas() returns.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] Commas() { return GetTokens(75); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Commas(int i) {
			return GetToken(75, i);
		}
		public ArgumentListContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_argumentList; } }
	}

	/// <summary>
	/// A return node holds a Keyword token of type 78 and a SubscriptContext. AssignmentContext
	/// below reads the same token type and the same Subscript type, then adds Equals, Value and
	/// Semicolon.
	/// </summary>
	public class ReturnContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Keyword() { return GetToken(78, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public SubscriptContext Subscript() {
			return GetRuleContext<SubscriptContext>(0);
		}
		public ReturnContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_return; } }
	}

	public class AssignmentContext : ParserContextBase {
		/// <summary>
		/// Keyword reads token type 78, matching ReturnContext.Keyword, so both contexts find the
		/// same kind of leading token.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Keyword() { return GetToken(78, 0); }
		/// <summary>
		/// Target returns the first SubscriptContext child. This is the left-hand part of the
		/// assignment, while Value holds the part after Equals.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public SubscriptContext Target() {
			return GetRuleContext<SubscriptContext>(0);
		}
		/// <summary>
		/// Equals() takes no parameters, so it adds an overload beside object.Equals(object) rather
		/// than overriding it. A call such as node.Equals(other) still reaches the inherited object
		/// method.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Equals() { return GetToken(68, 0); }
		/// <summary>
		/// Value returns the first DeclarationContext child, so the assigned part reuses the full
		/// declaration structure, including nested expressions and argument lists.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public DeclarationContext Value() {
			return GetRuleContext<DeclarationContext>(0);
		}
		/// <summary>
		/// Semicolon reads token type 69, the same number that the loop, branch, modifier, access
		/// and switch contexts below read as CloseParen.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Semicolon() { return GetToken(69, 0); }
		public AssignmentContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_assignment; } }
	}

	/// <summary>
	/// ConditionContext has the same token accessors as ExpressionContext (70, 71, 75), but it
	/// holds a ParameterListContext where the expression holds an ArgumentListContext.
	/// </summary>
	public class ConditionContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Operator() { return GetToken(70, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Separator() { return GetToken(71, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public ParameterListContext Parameters() {
			return GetRuleContext<ParameterListContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Terminator() { return GetToken(75, 0); }
		public ConditionContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_condition; } }
	}

	/// <summary>
	/// Parameter lists hold ArgumentContext children, while argument lists hold DeclarationContext
	/// children. Parameters(1) here therefore returns the second ArgumentContext, not a
	/// declaration.
	/// </summary>
	public class ParameterListContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public ArgumentContext[] Parameters() {
			return GetRuleContexts<ArgumentContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ArgumentContext Parameters(int i) {
			return GetRuleContext<ArgumentContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] Commas() { return GetTokens(75); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Commas(int i) {
			return GetToken(75, i);
		}
		public ParameterListContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_parameterList; } }
	}

	/// <summary>
	/// A block wraps one StatementListContext between the tokens read by Operator and Separator (70
	/// and 71). LiteralContext.Block leads here, so a literal can contain a whole statement list.
	/// </summary>
	public class BlockContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Operator() { return GetToken(70, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Separator() { return GetToken(71, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public StatementListContext StatementList() {
			return GetRuleContext<StatementListContext>(0);
		}
		public BlockContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_block; } }
	}

	/// <summary>
	/// StatementListContext has only the StatementContext accessors. Statements() gives every such
	/// child, and Statements(i) picks one, so Statements(0) is the first element of that array.
	/// </summary>
	public class StatementListContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public StatementContext[] Statements() {
			return GetRuleContexts<StatementContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public StatementContext Statements(int i) {
			return GetRuleContext<StatementContext>(i);
		}
		public StatementListContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_statementList; } }
	}

	/// <summary>
	/// A statement exposes Type, Reference and Qualifier. Through Qualifier, a statement reaches
	/// PrimaryContext and from there literals, calls, loops, branches, accesses and pairs.
	/// </summary>
	public class StatementContext : ParserContextBase {
		/// <summary>
		/// Inside StatementContext, a bare Type refers to this method, so code added here must
		/// write System.Type to name the framework type.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public TypeContext Type() {
			return GetRuleContext<TypeContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ReferenceContext Reference() {
			return GetRuleContext<ReferenceContext>(0);
		}
		/// <summary>
		/// The accessor is named Qualifier, but its type is PrimaryContext. Search for
		/// PrimaryContext to find every place this node type appears in the tree.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public PrimaryContext Qualifier() {
			return GetRuleContext<PrimaryContext>(0);
		}
		public StatementContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_statement; } }
	}

	/// <summary>
	/// TypeContext reads its Arrow as token type 74. IdentifierContext, MemberAccessContext,
	/// ItemContext and ExpressionListContext also read type 74 as Arrow, and SwitchContext and
	/// CaseContext read it as Separators.
	/// </summary>
	public class TypeContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public QualifiedNameContext Name() {
			return GetRuleContext<QualifiedNameContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Arrow() { return GetToken(74, 0); }
		public TypeContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_type; } }
	}

	/// <summary>
	/// A qualified name holds one NameContext, one GenericArgsContext and a list of
	/// AttributeContext parts. Parts(0) is the first attribute, not the name, because the name sits
	/// under Identifier.
	/// </summary>
	public class QualifiedNameContext : ParserContextBase {
		/// <summary>
		/// Identifier returns a NameContext, not the IdentifierContext class defined below, so the
		/// accessor name and its return type do not match.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public NameContext Identifier() {
			return GetRuleContext<NameContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public GenericArgsContext GenericArgs() {
			return GetRuleContext<GenericArgsContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public AttributeContext[] Parts() {
			return GetRuleContexts<AttributeContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public AttributeContext Parts(int i) {
			return GetRuleContext<AttributeContext>(i);
		}
		public QualifiedNameContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_qualifiedName; } }
	}

	/// <summary>
	/// PrimaryContext offers six accessors, one per child type. Call, Loop, Branch and Access each
	/// expose a Primary accessor of their own, and PairContext leads to SwitchContext, which does
	/// too, so primaries nest through these classes.
	/// </summary>
	public class PrimaryContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public LiteralContext Literal() {
			return GetRuleContext<LiteralContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public CallContext Call() {
			return GetRuleContext<CallContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public LoopContext Loop() {
			return GetRuleContext<LoopContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public BranchContext Branch() {
			return GetRuleContext<BranchContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public AccessContext Access() {
			return GetRuleContext<AccessContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public PairContext Pair() {
			return GetRuleContext<PairContext>(0);
		}
		public PrimaryContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_primary; } }
	}

	/// <summary>
	/// OperandContext is the counterpart of PrimaryContext. Index, Clause and Invocation expose
	/// Operand accessors, and Value leads to CaseContext, which does too, so operands nest through
	/// them. Both PrimaryContext and OperandContext reach LiteralContext through Literal.
	/// </summary>
	public class OperandContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public LiteralContext Literal() {
			return GetRuleContext<LiteralContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public IndexContext Index() {
			return GetRuleContext<IndexContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ClauseContext Clause() {
			return GetRuleContext<ClauseContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public InvocationContext Invocation() {
			return GetRuleContext<InvocationContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ValueContext Value() {
			return GetRuleContext<ValueContext>(0);
		}
		public OperandContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_operand; } }
	}

	/// <summary>
	/// LiteralContext offers twelve accessors, each returning the first child of its type. Block
	/// leads to statement lists, MemberAccess leads to unary values, and Modifier leads to
	/// declarators, parameters and fields.
	/// </summary>
	public class LiteralContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public BlockContext Block() {
			return GetRuleContext<BlockContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public IdentifierContext Identifier() {
			return GetRuleContext<IdentifierContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public MemberAccessContext MemberAccess() {
			return GetRuleContext<MemberAccessContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ItemContext Item() {
			return GetRuleContext<ItemContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ModifierContext Modifier() {
			return GetRuleContext<ModifierContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ExpressionListContext ExpressionList() {
			return GetRuleContext<ExpressionListContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ParenContext Paren() {
			return GetRuleContext<ParenContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public CastContext Cast() {
			return GetRuleContext<CastContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public NewContext New() {
			return GetRuleContext<NewContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public DeleteContext Delete() {
			return GetRuleContext<DeleteContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ThisContext This() {
			return GetRuleContext<ThisContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public EmptyContext Empty() {
			return GetRuleContext<EmptyContext>(0);
		}
		public LiteralContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_literal; } }
	}

	/// <summary>
	/// IdentifierContext exposes only its Arrow token (type 74) and no child context accessor.
	/// </summary>
	public class IdentifierContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Arrow() { return GetToken(74, 0); }
		public IdentifierContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_identifier; } }
	}

	/// <summary>
	/// CallContext and IndexContext share one shape: a NamespaceNameContext, a Dot token of type
	/// 86, and then a further node. That node is a PrimaryContext for a call, which is reached from
	/// PrimaryContext, and an OperandContext for an index, which is reached from OperandContext.
	/// </summary>
	public class CallContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public NamespaceNameContext Namespace() {
			return GetRuleContext<NamespaceNameContext>(0);
		}
		/// <summary>
		/// Dot reads token type 86, the same number that ItemContext and FieldContext read through
		/// their Colon accessors.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Dot() { return GetToken(86, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public PrimaryContext Primary() {
			return GetRuleContext<PrimaryContext>(0);
		}
		public CallContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_call; } }
	}

	public class IndexContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public NamespaceNameContext Namespace() {
			return GetRuleContext<NamespaceNameContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Dot() { return GetToken(86, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public OperandContext Operand() {
			return GetRuleContext<OperandContext>(0);
		}
		public IndexContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_index; } }
	}

	/// <summary>
	/// Member access pairs one UnaryContext with an Arrow token of type 74. This is the route from
	/// a literal down to the number, string, boolean and similar value nodes.
	/// </summary>
	public class MemberAccessContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public UnaryContext Unary() {
			return GetRuleContext<UnaryContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Arrow() { return GetToken(74, 0); }
		public MemberAccessContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_memberAccess; } }
	}

	/// <summary>
	/// UnaryContext offers seven accessors, one per value kind, each at index 0. ArgsContext
	/// collects several UnaryContext children, which is how guard and default arguments reach these
	/// value kinds.
	/// </summary>
	public class UnaryContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public NumberContext Number() {
			return GetRuleContext<NumberContext>(0);
		}
		/// <summary>
		/// Inside UnaryContext, a bare String refers to this method, so code added here must write
		/// string or System.String to name the framework type.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public StringContext String() {
			return GetRuleContext<StringContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public BooleanContext Boolean() {
			return GetRuleContext<BooleanContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public NullContext Null() {
			return GetRuleContext<NullContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public CharContext Char() {
			return GetRuleContext<CharContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ConstantContext Constant() {
			return GetRuleContext<ConstantContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public SizeofContext Sizeof() {
			return GetRuleContext<SizeofContext>(0);
		}
		public UnaryContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_unary; } }
	}

	/// <summary>
	/// LoopContext, BranchContext and ClauseContext all read Keyword as token type 23, along with
	/// OpenParen 68, an OperatorContext and CloseParen 69. They differ only in what follows the
	/// closing parenthesis.
	/// </summary>
	public class LoopContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Keyword() { return GetToken(23, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode OpenParen() { return GetToken(68, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public OperatorContext Operator() {
			return GetRuleContext<OperatorContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode CloseParen() { return GetToken(69, 0); }
		/// <summary>
		/// Primary returns the first PrimaryContext child, so a loop both sits under PrimaryContext
		/// and contains one.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public PrimaryContext Primary() {
			return GetRuleContext<PrimaryContext>(0);
		}
		public LoopContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_loop; } }
	}

	/// <summary>
	/// A branch adds an Else token (type 15) and holds both an OperandContext and a PrimaryContext.
	/// Each has its own accessor, so neither hides the other despite the shared index 0.
	/// </summary>
	public class BranchContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Keyword() { return GetToken(23, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode OpenParen() { return GetToken(68, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public OperatorContext Operator() {
			return GetRuleContext<OperatorContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode CloseParen() { return GetToken(69, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public OperandContext Operand() {
			return GetRuleContext<OperandContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Else() { return GetToken(15, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public PrimaryContext Primary() {
			return GetRuleContext<PrimaryContext>(0);
		}
		public BranchContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_branch; } }
	}

	/// <summary>
	/// ClauseContext is the operand-side counterpart of BranchContext and sits under
	/// OperandContext. It keeps its operands as a list: Operands(0) is the first and Operands(1)
	/// the second, while Operands() returns them all.
	/// </summary>
	public class ClauseContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Keyword() { return GetToken(23, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode OpenParen() { return GetToken(68, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public OperatorContext Operator() {
			return GetRuleContext<OperatorContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode CloseParen() { return GetToken(69, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public OperandContext[] Operands() {
			return GetRuleContexts<OperandContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public OperandContext Operands(int i) {
			return GetRuleContext<OperandContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Else() { return GetToken(15, 0); }
		public ClauseContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_clause; } }
	}

	/// <summary>
	/// ItemContext reads a Comma token of type 2, any number of OperatorContext children, an Arrow
	/// (74) and a Colon (86). Operators(i) picks one operator, and Operators() returns every one.
	/// </summary>
	public class ItemContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Comma() { return GetToken(2, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public OperatorContext[] Operators() {
			return GetRuleContexts<OperatorContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public OperatorContext Operators(int i) {
			return GetRuleContext<OperatorContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Arrow() { return GetToken(74, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Colon() { return GetToken(86, 0); }
		public ItemContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_item; } }
	}

	/// <summary>
	/// A modifier has Keyword 47, a parenthesized OperatorContext, and then a DeclaratorContext,
	/// which leads to parameters and fields.
	/// </summary>
	public class ModifierContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Keyword() { return GetToken(47, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode OpenParen() { return GetToken(68, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public OperatorContext Operator() {
			return GetRuleContext<OperatorContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode CloseParen() { return GetToken(69, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public DeclaratorContext Declarator() {
			return GetRuleContext<DeclaratorContext>(0);
		}
		public ModifierContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_modifier; } }
	}

	/// <summary>
	/// A declarator holds lists of ParameterContext and FieldContext children next to tokens 70 and
	/// 71. Fields() here covers the declarator's own FieldContext children, while fields under a
	/// parameter are reached through Parameters(i).Specifier().Fields().
	/// </summary>
	public class DeclaratorContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Operator() { return GetToken(70, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Separator() { return GetToken(71, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public ParameterContext[] Parameters() {
			return GetRuleContexts<ParameterContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ParameterContext Parameters(int i) {
			return GetRuleContext<ParameterContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public FieldContext[] Fields() {
			return GetRuleContexts<FieldContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public FieldContext Fields(int i) {
			return GetRuleContext<FieldContext>(i);
		}
		public DeclaratorContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_declarator; } }
	}

	/// <summary>
	/// ParameterContext joins a SpecifierContext with a StatementListContext, so a parameter can
	/// itself contain statements and, through them, further primaries.
	/// </summary>
	public class ParameterContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public SpecifierContext Specifier() {
			return GetRuleContext<SpecifierContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public StatementListContext StatementList() {
			return GetRuleContext<StatementListContext>(0);
		}
		public ParameterContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_parameter; } }
	}

	/// <summary>
	/// SpecifierContext holds only a list of FieldContext children. Fields(0) is its first field,
	/// and Fields() returns them all.
	/// </summary>
	public class SpecifierContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public FieldContext[] Fields() {
			return GetRuleContexts<FieldContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public FieldContext Fields(int i) {
			return GetRuleContext<FieldContext>(i);
		}
		public SpecifierContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_specifier; } }
	}

	/// <summary>
	/// A field reads Keyword 6, Colon 86 and Asterisk 12 as tokens and holds a ScopeContext and a
	/// SuffixContext. The suffix leads to a NamespaceNameContext, which Call and Index also use.
	/// </summary>
	public class FieldContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Keyword() { return GetToken(6, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public ScopeContext Scope() {
			return GetRuleContext<ScopeContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Colon() { return GetToken(86, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public SuffixContext Suffix() {
			return GetRuleContext<SuffixContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Asterisk() { return GetToken(12, 0); }
		public FieldContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_field; } }
	}

	public class SuffixContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public NamespaceNameContext Namespace() {
			return GetRuleContext<NamespaceNameContext>(0);
		}
		public SuffixContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_suffix; } }
	}

	/// <summary>
	/// AccessContext and InvocationContext share Keyword 59, the parentheses and an
	/// OperatorContext. Access ends in a PrimaryContext and sits under PrimaryContext, while
	/// Invocation ends in an OperandContext and sits under OperandContext.
	/// </summary>
	public class AccessContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Keyword() { return GetToken(59, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode OpenParen() { return GetToken(68, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public OperatorContext Operator() {
			return GetRuleContext<OperatorContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode CloseParen() { return GetToken(69, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public PrimaryContext Primary() {
			return GetRuleContext<PrimaryContext>(0);
		}
		public AccessContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_access; } }
	}

	public class InvocationContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Keyword() { return GetToken(59, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode OpenParen() { return GetToken(68, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public OperatorContext Operator() {
			return GetRuleContext<OperatorContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode CloseParen() { return GetToken(69, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public OperandContext Operand() {
			return GetRuleContext<OperandContext>(0);
		}
		public InvocationContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_invocation; } }
	}

	/// <summary>
	/// ExpressionListContext reads Keyword 13 and Arrow 74. It also reads token type 59, the number
	/// AccessContext and InvocationContext use for Keyword, under the name Comma.
	/// </summary>
	public class ExpressionListContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Keyword() { return GetToken(13, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public PrimaryContext Primary() {
			return GetRuleContext<PrimaryContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Comma() { return GetToken(59, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode OpenParen() { return GetToken(68, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public OperatorContext Operator() {
			return GetRuleContext<OperatorContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode CloseParen() { return GetToken(69, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Arrow() { return GetToken(74, 0); }
		public ExpressionListContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_expressionList; } }
	}

	/// <summary>
	/// PairContext chooses between a SwitchContext and a LabelContext, and it is the route from
	/// PrimaryContext to a switch.
	/// </summary>
	public class PairContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public SwitchContext Switch() {
			return GetRuleContext<SwitchContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public LabelContext Label() {
			return GetRuleContext<LabelContext>(0);
		}
		public PairContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_pair; } }
	}

	/// <summary>
	/// ValueContext chooses between a CaseContext and an ExternContext, and it is the route from
	/// OperandContext to a case.
	/// </summary>
	public class ValueContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public CaseContext Case() {
			return GetRuleContext<CaseContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ExternContext Extern() {
			return GetRuleContext<ExternContext>(0);
		}
		public ValueContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_value; } }
	}

	/// <summary>
	/// A switch reads Keyword 22 and the parentheses, and it collects every type-74 token as
	/// Separators. Separators(1) is the second such token. It also holds a Primary, a Guard, an
	/// Operator and a Default child.
	/// </summary>
	public class SwitchContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Keyword() { return GetToken(22, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode OpenParen() { return GetToken(68, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] Separators() { return GetTokens(74); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Separators(int i) {
			return GetToken(74, i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode CloseParen() { return GetToken(69, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public PrimaryContext Primary() {
			return GetRuleContext<PrimaryContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public GuardContext Guard() {
			return GetRuleContext<GuardContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public OperatorContext Operator() {
			return GetRuleContext<OperatorContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public DefaultContext Default() {
			return GetRuleContext<DefaultContext>(0);
		}
		public SwitchContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_switch; } }
	}

	/// <summary>
	/// CaseContext matches SwitchContext accessor for accessor, except that Operand replaces
	/// Primary. This fits its place under OperandContext, just as SwitchContext sits under
	/// PrimaryContext.
	/// </summary>
	public class CaseContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Keyword() { return GetToken(22, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode OpenParen() { return GetToken(68, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] Separators() { return GetTokens(74); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Separators(int i) {
			return GetToken(74, i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode CloseParen() { return GetToken(69, 0); }
		[System.Diagnostics.DebuggerNonUserCode]
		public OperandContext Operand() {
			return GetRuleContext<OperandContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public GuardContext Guard() {
			return GetRuleContext<GuardContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public OperatorContext Operator() {
			return GetRuleContext<OperatorContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public DefaultContext Default() {
			return GetRuleContext<DefaultContext>(0);
		}
		public CaseContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_case; } }
	}

	/// <summary>
	/// A guard pairs an ArgsContext with a QualifiedNameContext. DefaultContext below holds only
	/// the ArgsContext, so both switch and case reach unary values through Args.
	/// </summary>
	public class GuardContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public ArgsContext Arguments() {
			return GetRuleContext<ArgsContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public QualifiedNameContext QualifiedName() {
			return GetRuleContext<QualifiedNameContext>(0);
		}
		public GuardContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_guard; } }
	}

	public class DefaultContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public ArgsContext Arguments() {
			return GetRuleContext<ArgsContext>(0);
		}
		public DefaultContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_default; } }
	}

	/// <summary>
	/// ArgsContext lists UnaryContext values and the type-75 tokens read as Commas. Values(0) is
	/// the first value, and Values() returns them all.
	/// </summary>
	public class ArgsContext : ParserContextBase {
		[System.Diagnostics.DebuggerNonUserCode]
		public UnaryContext[] Values() {
			return GetRuleContexts<UnaryContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public UnaryContext Values(int i) {
			return GetRuleContext<UnaryContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode[] Commas() { return GetTokens(75); }
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Commas(int i) {
			return GetToken(75, i);
		}
		public ArgsContext(ParserContextBase parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_args; } }
	}

	public partial class LabelContext : ParserContextBase {
		/// <summary>
		/// LabelContext reads Keyword as token type 22, the same number that SwitchContext and
		/// CaseContext use for their keywords.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Keyword() { return GetToken(22, 0); }
		/// <summary>
		/// Colon reads token type 68, the number that the other contexts read as OpenParen and
		/// AssignmentContext reads as Equals.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		public TerminalNode Colon() { return GetToken(68, 0); }
	}
}
