using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Parsing.SemanticOutline;
using DravidorDevTools.Tools;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace Dravidor.LanguageDriver.CSharp
{
    /// <summary>The kinds of C# tokens the driver colours: the lexer's, and the names of types and functions that the outline highlights.</summary>
    public enum CSharpTokenType
    {
        Identifier,
        Keyword,
        Number,
        String,
        Comment,
        Preprocessor,
        Operator,
        TypeName,
        FunctionName,
    }

    /// <summary>A function of a C# outline: its qualified name, where it stands and whether it has a body here.</summary>
    public struct CSFunctionDetails
    {
        public readonly string Name;
        public readonly SourceRange Range;
        readonly bool _HasBody;

        public CSFunctionDetails(string name, SourceRange range, bool hasBody)
        {
            Name = name;
            Range = range;
            _HasBody = hasBody;
        }

        /// <summary>True for a function defined here (with a body), not only declared.</summary>
        public bool IsFunctionDefinition() => Name != null && _HasBody;
    }

    /// <summary>
    /// A node of a C# outline made from a syntax node: a namespace, a type (with its members), a
    /// function (a method, constructor, local function...), a property, event or field; a
    /// top-level statement is an AutoExpandingOutlineNode. Its name in the symbol index is the
    /// names of the nodes it stands in, then its own.
    /// </summary>
    public class ReconstructedCSharpOutlineNode : ISemanticOutlineNode
    {
        readonly ReconstructedCSharpOutlineNode _Parent;
        readonly IndexableNameSubtype _Subtype;
        readonly bool _HasBody;
        ISemanticOutlineNode[] _Children = Array.Empty<ISemanticOutlineNode>();

        protected ReconstructedCSharpOutlineNode(ReconstructedCSharpOutlineNode parent, string name, string displayName, IndexableNameSubtype subtype, SourceCoordinates primaryLocation, SourceRange entireRange, bool hasBody)
        {
            _Parent = parent;
            Name = new RootedSemanticOutlineNode.NodeName { PrimaryName = name, UserFriendlyName = displayName };
            _Subtype = subtype;
            PrimaryLocation = primaryLocation;
            EntireRange = entireRange;
            _HasBody = hasBody;
            Flags = entireRange.ExclusiveEnd.Line > entireRange.InclusiveStart.Line ? EditorExtensionFlags.Collapsible : EditorExtensionFlags.None;
        }

        public RootedSemanticOutlineNode.NodeName Name { get; }
        public EditorExtensionFlags Flags { get; }
        public SourceCoordinates PrimaryLocation { get; }
        public SourceRange EntireRange { get; }
        public Enum Icon => _Subtype.GeneralizedSymbolType();
        public ISemanticOutlineNode[] ChildNodes => _Children;

        public bool ComputeIndexableName(ref IndexableName name)
        {
            if (string.IsNullOrEmpty(Name.PrimaryName))
                return false;
            var components = new List<string>();
            for (var node = this; node != null; node = node._Parent)
                components.InsertRange(0, node._Subtype == IndexableNameSubtype.Namespace ? node.Name.PrimaryName.Split('.') : new[] { node.Name.PrimaryName });
            name = new IndexableName(components.ToArray(), _Subtype);
            return true;
        }

        public CSFunctionDetails GetFunctionDetails()
        {
            var name = default(IndexableName);
            if (_Subtype != IndexableNameSubtype.Function || !ComputeIndexableName(ref name))
                return default(CSFunctionDetails);
            return new CSFunctionDetails(name.GetFullName(".", NameFormat.Qualified), EntireRange, _HasBody);
        }

        /// <summary>
        /// The node of <paramref name="syntax"/> with its child nodes, recorded in the outline's
        /// entries; its name is added to <paramref name="highlightingSpans"/>. Null for syntax that
        /// makes no node, or whose name is missing from the text (a syntax error).
        /// </summary>
        public static ReconstructedCSharpOutlineNode TryCreate(CSharpOutline outline, ReconstructedCSharpOutlineNode parent, SyntaxNode syntax, List<HighlightSpan> highlightingSpans)
        {
            SyntaxToken identifier;
            string name = null;
            var subtype = IndexableNameSubtype.Function;
            bool hasBody = false;
            IEnumerable<SyntaxNode> members = null;
            switch (syntax)
            {
                case BaseNamespaceDeclarationSyntax ns:
                    (identifier, name, subtype, members) = (ns.Name.GetFirstToken(), ns.Name.ToString(), IndexableNameSubtype.Namespace, ns.Members);
                    break;
                case TypeDeclarationSyntax type:
                    (identifier, subtype, members) = (type.Identifier, IndexableNameSubtype.Type, type.Members);
                    break;
                case EnumDeclarationSyntax enumType:
                    (identifier, subtype) = (enumType.Identifier, IndexableNameSubtype.Type);
                    break;
                case DelegateDeclarationSyntax d:
                    (identifier, subtype) = (d.Identifier, IndexableNameSubtype.Type);
                    break;
                case MethodDeclarationSyntax m:
                    (identifier, hasBody) = (m.Identifier, m.Body != null || m.ExpressionBody != null);
                    break;
                case ConstructorDeclarationSyntax c:
                    (identifier, hasBody) = (c.Identifier, c.Body != null || c.ExpressionBody != null);
                    break;
                case LocalFunctionStatementSyntax f:
                    (identifier, hasBody) = (f.Identifier, f.Body != null || f.ExpressionBody != null);
                    break;
                case PropertyDeclarationSyntax p:
                    (identifier, subtype) = (p.Identifier, IndexableNameSubtype.Variable);
                    break;
                case EventDeclarationSyntax e:
                    (identifier, subtype) = (e.Identifier, IndexableNameSubtype.Variable);
                    break;
                case BaseFieldDeclarationSyntax field when field.Declaration.Variables.Count > 0:
                    (identifier, subtype) = (field.Declaration.Variables[0].Identifier, IndexableNameSubtype.Variable);
                    break;
                case StatementSyntax statement when parent == null:
                    var text = outline.GetSpanText(statement.Span);
                    var firstLine = text?.Split('\n')[0].Trim();
                    var node = new AutoExpandingOutlineNode(firstLine, Location(statement, statement.SpanStart), Range(statement, statement.Span));
                    outline.Entries.Add(node);
                    return node;
                default:
                    return null;
            }
            name = name ?? identifier.ValueText;
            if (identifier.IsMissing || string.IsNullOrEmpty(name))
                return null;

            var result = new ReconstructedCSharpOutlineNode(parent, name, null, subtype, Location(syntax, identifier.SpanStart), Range(syntax, syntax.Span), hasBody);
            outline.Entries.Add(result);
            if (subtype == IndexableNameSubtype.Type || subtype == IndexableNameSubtype.Function)
                highlightingSpans.Add(new HighlightSpan(identifier.SpanStart, identifier.Span.Length, subtype == IndexableNameSubtype.Type ? CSharpTokenType.TypeName : CSharpTokenType.FunctionName));
            if (members != null)
                result._Children = members.Select(m => TryCreate(outline, result, m, highlightingSpans)).Where(n => n != null).ToArray<ISemanticOutlineNode>();
            return result;
        }

        static SourceCoordinates Location(SyntaxNode syntax, int position)
        {
            var line = syntax.SyntaxTree.GetLineSpan(new TextSpan(position, 0)).StartLinePosition;
            return new SourceCoordinates(line.Line, line.Character);
        }

        static SourceRange Range(SyntaxNode syntax, TextSpan span)
        {
            var lines = syntax.SyntaxTree.GetLineSpan(span);
            return new SourceRange(new SourceCoordinates(lines.StartLinePosition.Line, lines.StartLinePosition.Character), new SourceCoordinates(lines.EndLinePosition.Line, lines.EndLinePosition.Character));
        }
    }

    /// <summary>A top-level statement of a file: it names no symbol, and the statements next to each other are grouped under one TopLevelOutlineNode.</summary>
    public class AutoExpandingOutlineNode : ReconstructedCSharpOutlineNode
    {
        public AutoExpandingOutlineNode(string text, SourceCoordinates location, SourceRange range)
            : base(null, null, text, IndexableNameSubtype.None, location, range, true)
        {
        }
    }

    /// <summary>The top-level statements that stand next to each other in a file, as one node.</summary>
    public class TopLevelOutlineNode : ISemanticOutlineNode
    {
        public TopLevelOutlineNode(CSharpOutline outline, ISemanticOutlineNode parent, ISemanticOutlineNode[] statements)
        {
            ChildNodes = statements;
            PrimaryLocation = statements[0].PrimaryLocation;
            EntireRange = new SourceRange(statements[0].EntireRange.InclusiveStart, statements[statements.Length - 1].EntireRange.ExclusiveEnd);
        }

        public RootedSemanticOutlineNode.NodeName Name => new RootedSemanticOutlineNode.NodeName { UserFriendlyName = "Top-level statements" };
        public EditorExtensionFlags Flags => EditorExtensionFlags.Collapsible;
        public SourceCoordinates PrimaryLocation { get; }
        public SourceRange EntireRange { get; }
        public Enum Icon => GeneralizedSymbolType.Unknown;
        public ISemanticOutlineNode[] ChildNodes { get; }
    }
}
