public partial class GrammarContext : GrammarParserBase {
    public partial class BlockContext2 : ParserContextBase {
        /// <summary>
        /// BlockContext2 is a parse-tree node with four typed child getters and a pair of accessors
        /// for token type 5. The DebuggerNonUserCode attribute on every accessor makes the .NET
        /// debugger step over these one-line lookups, so stepping through a tree walk stays in the
        /// calling code. Each typed getter passes 0 to GetRuleContext, so it returns only the first
        /// child of its type. Any later child of the same type cannot be reached through this
        /// class.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        public ValueContext GetValue() {
            return GetRuleContext<ValueContext>(0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public CallContext2 GetCall() {
            return GetRuleContext<CallContext2>(0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public IndexContext2 GetIndex() {
            return GetRuleContext<IndexContext2>(0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public NegationContext GetNegation() {
            return GetRuleContext<NegationContext>(0);
        }

        /// <summary>
        /// Tokens5 returns every type-5 token of this node as one array, while Token5 selects one
        /// of them by position. Only type-5 tokens are counted, so with three of them Token5(2) and
        /// the last element of Tokens5() name the same token, and tokens of other types do not
        /// shift that count.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode[] Tokens5() {
            return GetTokens(5);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token5(int index) {
            return GetToken(5, index);
        }

        /// <summary>
        /// Both arguments go straight to the base constructor, and this class declares no fields of
        /// its own. Every accessor therefore reads state held by ParserContextBase.
        /// </summary>
        public BlockContext2(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
        }

        /// <summary>
        /// Each context class returns one fixed constant here. The classes in this file use 127
        /// through 146 in order, one number each, so a node's rule can be told from this value
        /// alone. A new context needs a number that none of the others use.
        /// </summary>
        public override int RuleIndex {
            get {
                return 127;
            }
        }
    }

    /// <summary>
    /// OperatorContext2 holds no child rule contexts, only five single-token accessors for types
    /// 108 through 112. Each passes index 0, so it returns the first token of its type.
    /// PrimaryContext also has accessors for all five of these types.
    /// </summary>
    public class OperatorContext2 : ParserContextBase {
        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token108() {
            return GetToken(108, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token109() {
            return GetToken(109, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token110() {
            return GetToken(110, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token111() {
            return GetToken(111, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token112() {
            return GetToken(112, 0);
        }

        public OperatorContext2(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
        }

        /// <summary>
        /// 128 directly follows BlockContext2's 127, matching the order the classes are declared
        /// in.
        /// </summary>
        public override int RuleIndex {
            get {
                return 128;
            }
        }
    }

    /// <summary>
    /// ModifierContext reads token types 119 and 124, which are not adjacent numbers.
    /// PrimaryContext also has accessors for both of them.
    /// </summary>
    public class ModifierContext : ParserContextBase {
        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token119() {
            return GetToken(119, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token124() {
            return GetToken(124, 0);
        }

        public ModifierContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
        }

        public override int RuleIndex {
            get {
                return 129;
            }
        }
    }

    /// <summary>
    /// ComparisonContext covers token types 104 through 107, but the accessors are declared in the
    /// order 104, 105, 107, 106. That order has no effect, because each accessor passes its own
    /// fixed type number rather than a position.
    /// </summary>
    public class ComparisonContext : ParserContextBase {
        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token104() {
            return GetToken(104, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token105() {
            return GetToken(105, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token107() {
            return GetToken(107, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token106() {
            return GetToken(106, 0);
        }

        public ComparisonContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
        }

        public override int RuleIndex {
            get {
                return 130;
            }
        }
    }

    /// <summary>
    /// SeparatorContext reads token types 89 and 92. PrimaryContext also has an accessor for 92,
    /// but not for 89.
    /// </summary>
    public class SeparatorContext : ParserContextBase {
        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token89() {
            return GetToken(89, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token92() {
            return GetToken(92, 0);
        }

        public SeparatorContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
        }

        public override int RuleIndex {
            get {
                return 131;
            }
        }
    }

    /// <summary>
    /// ArithmeticContext has six single-token accessors covering every type from 113 to 118,
    /// declared out of numeric order. PrimaryContext has accessors for all six of these types.
    /// </summary>
    public class ArithmeticContext : ParserContextBase {
        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token113() {
            return GetToken(113, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token114() {
            return GetToken(114, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token116() {
            return GetToken(116, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token115() {
            return GetToken(115, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token117() {
            return GetToken(117, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token118() {
            return GetToken(118, 0);
        }

        public ArithmeticContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
        }

        public override int RuleIndex {
            get {
                return 132;
            }
        }
    }

    /// <summary>
    /// ValueContext is the type returned by BlockContext2.GetValue, and it reads only token type
    /// 123, always at index 0.
    /// </summary>
    public class ValueContext : ParserContextBase {
        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token123() {
            return GetToken(123, 0);
        }

        public ValueContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
        }

        public override int RuleIndex {
            get {
                return 133;
            }
        }
    }

    /// <summary>
    /// CallContext2 is the type returned by BlockContext2.GetCall and reads token types 120, 121
    /// and 122, each at index 0.
    /// </summary>
    public class CallContext2 : ParserContextBase {
        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token120() {
            return GetToken(120, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token121() {
            return GetToken(121, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token122() {
            return GetToken(122, 0);
        }

        public CallContext2(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
        }

        public override int RuleIndex {
            get {
                return 134;
            }
        }
    }

    /// <summary>
    /// IndexContext2 is what BlockContext2.GetIndex returns. It reads token types 125 through 127,
    /// and 127 is also among PrimaryContext's accessors.
    /// </summary>
    public class IndexContext2 : ParserContextBase {
        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token125() {
            return GetToken(125, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token126() {
            return GetToken(126, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token127() {
            return GetToken(127, 0);
        }

        public IndexContext2(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
        }

        public override int RuleIndex {
            get {
                return 135;
            }
        }
    }

    /// <summary>
    /// NegationContext is what BlockContext2.GetNegation returns. It holds a single accessor for
    /// token type 128.
    /// </summary>
    public class NegationContext : ParserContextBase {
        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token128() {
            return GetToken(128, 0);
        }

        public NegationContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
        }

        public override int RuleIndex {
            get {
                return 136;
            }
        }
    }

    /// <summary>
    /// ListContext2 pairs one single accessor, for token type 142, with the same
    /// array-plus-position accessors for type 5 that BlockContext2 has. A list node can therefore
    /// carry any number of type-5 tokens but only one of type 142.
    /// </summary>
    public class ListContext2 : ParserContextBase {
        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token142() {
            return GetToken(142, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode[] Tokens5() {
            return GetTokens(5);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token5(int index) {
            return GetToken(5, index);
        }

        public ListContext2(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
        }

        public override int RuleIndex {
            get {
                return 137;
            }
        }
    }

    /// <summary>
    /// StatementContext exposes the first FunctionContext and the first ParameterContext2 beside
    /// its type-5 tokens. Each typed getter passes 0, so each yields one child at most, while the
    /// type-5 tokens can be many.
    /// </summary>
    public class StatementContext : ParserContextBase {
        [System.Diagnostics.DebuggerNonUserCode]
        public FunctionContext GetFunction() {
            return GetRuleContext<FunctionContext>(0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public ParameterContext2 GetParameter() {
            return GetRuleContext<ParameterContext2>(0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode[] Tokens5() {
            return GetTokens(5);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token5(int index) {
            return GetToken(5, index);
        }

        public StatementContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
        }

        public override int RuleIndex {
            get {
                return 138;
            }
        }
    }

    /// <summary>
    /// FunctionContext mixes single and repeated children. OperandContext, ExpressionContext,
    /// OrderContext, FilterContext and token types 25 and 141 are read only at index 0.
    /// PrimaryContext children and tokens of types 5 and 7 come as array-plus-position pairs, so a
    /// function node can hold several of each. AssignmentContext and ParameterContext2 share parts
    /// of this layout.
    /// </summary>
    public class FunctionContext : ParserContextBase {
        [System.Diagnostics.DebuggerNonUserCode]
        public OperandContext GetOperand() {
            return GetRuleContext<OperandContext>(0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token25() {
            return GetToken(25, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public ExpressionContext GetExpression() {
            return GetRuleContext<ExpressionContext>(0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode[] Tokens5() {
            return GetTokens(5);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token5(int index) {
            return GetToken(5, index);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token141() {
            return GetToken(141, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode[] Tokens7() {
            return GetTokens(7);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token7(int index) {
            return GetToken(7, index);
        }

        /// <summary>
        /// GetPrimaries returns all PrimaryContext children of this node, and GetPrimary counts
        /// only those. For example, GetPrimary(1) is the second PrimaryContext, however many tokens
        /// or other rule contexts come between.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        public PrimaryContext[] GetPrimaries() {
            return GetRuleContexts<PrimaryContext>();
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public PrimaryContext GetPrimary(int index) {
            return GetRuleContext<PrimaryContext>(index);
        }

        /// <summary>
        /// GetSpecifier returns the first OrderContext child, the same lookup as
        /// ExpressionContext.GetSpecifier.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        public OrderContext GetSpecifier() {
            return GetRuleContext<OrderContext>(0);
        }

        /// <summary>
        /// GetTrailer returns the first FilterContext child, matching ExpressionContext.GetTrailer.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        public FilterContext GetTrailer() {
            return GetRuleContext<FilterContext>(0);
        }

        public FunctionContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
        }

        public override int RuleIndex {
            get {
                return 139;
            }
        }
    }

    /// <summary>
    /// ParameterContext2 shares GetOperand and token type 25 with FunctionContext. Unlike
    /// FunctionContext, it keeps ExpressionContext children as a full set reachable by position,
    /// not just the first. It adds single accessors for token types 11, 12 and 40.
    /// </summary>
    public class ParameterContext2 : ParserContextBase {
        [System.Diagnostics.DebuggerNonUserCode]
        public OperandContext GetOperand() {
            return GetRuleContext<OperandContext>(0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token25() {
            return GetToken(25, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token11() {
            return GetToken(11, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token12() {
            return GetToken(12, 0);
        }

        /// <summary>
        /// GetExpressions and GetExpression(index) follow the same counting rule as the token
        /// pairs. GetExpression(0) is the first ExpressionContext child, and only ExpressionContext
        /// children are counted.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        public ExpressionContext[] GetExpressions() {
            return GetRuleContexts<ExpressionContext>();
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public ExpressionContext GetExpression(int index) {
            return GetRuleContext<ExpressionContext>(index);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token40() {
            return GetToken(40, 0);
        }

        public ParameterContext2(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
        }

        public override int RuleIndex {
            get {
                return 140;
            }
        }
    }

    /// <summary>
    /// OperandContext has nine single-token accessors, for type 56, types 93 through 96 and types
    /// 99 through 102. It reads each at index 0 and holds no child rule contexts. Types 97 and 98,
    /// which fall inside that numeric span, are read by PrimaryContext instead.
    /// </summary>
    public class OperandContext : ParserContextBase {
        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token93() {
            return GetToken(93, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token56() {
            return GetToken(56, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token94() {
            return GetToken(94, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token95() {
            return GetToken(95, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token96() {
            return GetToken(96, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token99() {
            return GetToken(99, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token100() {
            return GetToken(100, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token101() {
            return GetToken(101, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token102() {
            return GetToken(102, 0);
        }

        public OperandContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
        }

        public override int RuleIndex {
            get {
                return 141;
            }
        }
    }

    /// <summary>
    /// ExpressionContext returns the first AssignmentContext, plus the same first-OrderContext and
    /// first-FilterContext lookups that FunctionContext has. Code that reads those two children can
    /// therefore be shared between both node types.
    /// </summary>
    public class ExpressionContext : ParserContextBase {
        [System.Diagnostics.DebuggerNonUserCode]
        public AssignmentContext GetAssignment() {
            return GetRuleContext<AssignmentContext>(0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public OrderContext GetSpecifier() {
            return GetRuleContext<OrderContext>(0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public FilterContext GetTrailer() {
            return GetRuleContext<FilterContext>(0);
        }

        public ExpressionContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
        }

        public override int RuleIndex {
            get {
                return 142;
            }
        }
    }

    /// <summary>
    /// AssignmentContext exposes three repeated families with array-plus-position pairs:
    /// PrimaryContext children, type-7 tokens and type-5 tokens. FunctionContext has the same three
    /// families, so helpers that walk primaries and tokens 5 and 7 can accept either node.
    /// </summary>
    public class AssignmentContext : ParserContextBase {
        [System.Diagnostics.DebuggerNonUserCode]
        public PrimaryContext[] GetPrimaries() {
            return GetRuleContexts<PrimaryContext>();
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public PrimaryContext GetPrimary(int index) {
            return GetRuleContext<PrimaryContext>(index);
        }

        /// <summary>
        /// As with type 5, Tokens7 returns all type-7 tokens and Token7 counts among them only.
        /// With two type-7 tokens, Token7(1) is the second one.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode[] Tokens7() {
            return GetTokens(7);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token7(int index) {
            return GetToken(7, index);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode[] Tokens5() {
            return GetTokens(5);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token5(int index) {
            return GetToken(5, index);
        }

        public AssignmentContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
        }

        public override int RuleIndex {
            get {
                return 143;
            }
        }
    }

    /// <summary>
    /// PrimaryContext has no child rule getters, only 38 single-token accessors, each reading index
    /// 0 of its own type. They cover every token type read by OperatorContext2, ComparisonContext,
    /// ArithmeticContext, ValueContext, CallContext2, IndexContext2, NegationContext and
    /// ModifierContext, so a token of one of those types is read from whichever node holds it. A
    /// repeated token type beyond its first occurrence is not reachable through this class.
    /// </summary>
    public class PrimaryContext : ParserContextBase {
        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token140() {
            return GetToken(140, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token120() {
            return GetToken(120, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token110() {
            return GetToken(110, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token67() {
            return GetToken(67, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token78() {
            return GetToken(78, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token68() {
            return GetToken(68, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token66() {
            return GetToken(66, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token127() {
            return GetToken(127, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token111() {
            return GetToken(111, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token103() {
            return GetToken(103, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token108() {
            return GetToken(108, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token117() {
            return GetToken(117, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token121() {
            return GetToken(121, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token79() {
            return GetToken(79, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token97() {
            return GetToken(97, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token58() {
            return GetToken(58, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token116() {
            return GetToken(116, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token69() {
            return GetToken(69, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token115() {
            return GetToken(115, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token112() {
            return GetToken(112, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token107() {
            return GetToken(107, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token124() {
            return GetToken(124, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token126() {
            return GetToken(126, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token122() {
            return GetToken(122, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token114() {
            return GetToken(114, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token92() {
            return GetToken(92, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token119() {
            return GetToken(119, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token105() {
            return GetToken(105, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token106() {
            return GetToken(106, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token104() {
            return GetToken(104, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token128() {
            return GetToken(128, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token109() {
            return GetToken(109, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token113() {
            return GetToken(113, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token98() {
            return GetToken(98, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token125() {
            return GetToken(125, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token73() {
            return GetToken(73, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token123() {
            return GetToken(123, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token118() {
            return GetToken(118, 0);
        }

        public PrimaryContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
        }

        /// <summary>
        /// 144 sits between AssignmentContext's 143 and ReturnContext's 145, keeping the sequence
        /// unbroken.
        /// </summary>
        public override int RuleIndex {
            get {
                return 144;
            }
        }
    }

    /// <summary>
    /// ReturnContext exposes all its type-5 tokens as an array-plus-position pair and one token of
    /// type 26 at index 0.
    /// </summary>
    public class ReturnContext : ParserContextBase {
        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode[] Tokens5() {
            return GetTokens(5);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token5(int index) {
            return GetToken(5, index);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token26() {
            return GetToken(26, 0);
        }

        public ReturnContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
        }

        public override int RuleIndex {
            get {
                return 145;
            }
        }
    }

    /// <summary>
    /// EmptyContext reads the same two token types as ReturnContext, but type 5 only through a
    /// single accessor fixed at index 0. A second type-5 token in this node therefore cannot be
    /// reached through EmptyContext's own members.
    /// </summary>
    public class EmptyContext : ParserContextBase {
        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token5() {
            return GetToken(5, 0);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TerminalNode Token26() {
            return GetToken(26, 0);
        }

        public EmptyContext(ParserContextBase parent, int invokingState) : base(parent, invokingState) {
        }

        /// <summary>
        /// 146 is the highest rule index in this file, so a context added after this one would take
        /// the next free number.
        /// </summary>
        public override int RuleIndex {
            get {
                return 146;
            }
        }
    }
}
