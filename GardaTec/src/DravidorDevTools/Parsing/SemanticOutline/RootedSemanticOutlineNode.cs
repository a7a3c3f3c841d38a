using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Parsing.SemanticOutline;

namespace DravidorDevTools.Parsing.SemanticOutline
{
	/// <summary>
	/// A node of the semantic outline of a file (a function, a class, a namespace...) that knows
	/// its parent, so it can be found again by the names on its path from the top of the file.
	/// </summary>
	public class RootedSemanticOutlineNode
	{
		/// <summary>The names of an outline node: the one used to find it, and the one shown to the user.</summary>
		public struct NodeName
		{
			public string PrimaryName;
			public string UserFriendlyName;

			public override string ToString() => UserFriendlyName ?? PrimaryName;
		}

		public RootedSemanticOutlineNode(RootedSemanticOutlineNode parent, NodeName name, SemanticOutlineFlags flags, SourceCoordinates primaryLocation, SourceRange entireRange, object icon)
		{
			Parent = parent;
			Name = name;
			Flags = flags;
			PrimaryLocation = primaryLocation;
			EntireRange = entireRange;
			Icon = icon;
		}

		public RootedSemanticOutlineNode Parent { get; }
		public NodeName Name { get; }
		public SemanticOutlineFlags Flags { get; }
		/// <summary>Where the node's name stands.</summary>
		public SourceCoordinates PrimaryLocation { get; }
		/// <summary>The whole text of the node, from its first line to its end.</summary>
		public SourceRange EntireRange { get; }
		public object Icon { get; }
		public RootedOutlineNodeCollection ChildNodes { get; set; }
		/// <summary>The kind of symbol the node is (type, function...), as its parser named it; null when it named none.</summary>
		public IndexableNameSubtype? FilterableKind { get; set; }
		/// <summary>The annotation the editor shows beside the node, if any.</summary>
		public object AttachedAnnotation { get; set; }

		/// <summary>The editor of how much of the node is quoted, when the language's parser attached one to the node; else null.</summary>
		public ConfiguratorFactoryBase CreateScopeEditor() => AttachedAnnotation as ConfiguratorFactoryBase;

		/// <summary>The names on the path from the top of the file down to this node.</summary>
		public string[] GetPath()
		{
			var names = new List<string>();
			for (var n = this; n != null; n = n.Parent)
				names.Insert(0, n.Name.PrimaryName ?? "");
			return names.ToArray();
		}

		/// <summary>A reference that finds this node again in a later outline of the same file.</summary>
		public VisitableNodeReference ToLookup() => new VisitableNodeReference(GetPath());

		/// <summary>An ID for the node that stays while the file is edited elsewhere; good enough for tasks that may miss.</summary>
		public string GetPersistentIDForNonCriticalTasks() => string.Join("::", GetPath());

		/// <summary>Appends the node's name to <paramref name="name"/> (its parents' names); false for a node without a name.</summary>
		public bool ComputeIndexableName(ref IndexableName name)
		{
			if (string.IsNullOrEmpty(Name.PrimaryName))
				return false;
			name = name.Append(Name.PrimaryName);
			return true;
		}

		public override string ToString() => Name.ToString();
	}

	/// <summary>
	/// A node of an outline as a reference to it: the names on its path from the top of the file,
	/// or the ID the language driver gave its symbol. Two references to the same node are equal.
	/// </summary>
	public struct VisitableNodeReference : IEquatable<VisitableNodeReference>
	{
		readonly string[] _Path;

		public VisitableNodeReference(string[] path)
		{
			_Path = path;
			DriverSpecificID = default;
		}

		public DriverSpecificSymbolID DriverSpecificID { get; set; }

		public string[] Path => _Path ?? Array.Empty<string>();

		public bool IsValid => Path.Length > 0 || !Equals(DriverSpecificID, default(DriverSpecificSymbolID));

		public string PrimaryName => Path.Length > 0 ? Path[Path.Length - 1] : DriverSpecificID.PrimaryName;

		/// <summary>The reference to the node's parent; not valid for a top-level node.</summary>
		public VisitableNodeReference GetParent() => new VisitableNodeReference(Path.Take(Math.Max(0, Path.Length - 1)).ToArray());

		public bool Equals(VisitableNodeReference other) => Path.SequenceEqual(other.Path) && Equals(DriverSpecificID, other.DriverSpecificID);

		public override bool Equals(object obj) => obj is VisitableNodeReference r && Equals(r);

		public override int GetHashCode()
		{
			int hash = DriverSpecificID.GetHashCode();
			foreach (var p in Path)
				hash = hash * 31 + (p?.GetHashCode() ?? 0);
			return hash;
		}

		public override string ToString() => Path.Length > 0 ? string.Join("::", Path) : DriverSpecificID.ToString();
	}

	/// <summary>A node of a file, or the whole file: the key under which the AI session tracks a scope.</summary>
	public struct ResolvedReference2 : IEquatable<ResolvedReference2>
	{
		readonly DocumentPath _Path;
		readonly VisitableNodeReference _Node;

		public ResolvedReference2(DocumentPath path, VisitableNodeReference node)
		{
			_Path = path;
			_Node = node;
		}

		public DocumentPath GetPath() => _Path;
		public VisitableNodeReference GetNodeLookup() => _Node;
		public ResolvedReference2 GetParent() => new ResolvedReference2(_Path, _Node.GetParent());

		public PersistentScope ToPersistentScope(int step, ReferencedNodeQuotingMode mode, PersistentScopeOrigin origin)
			=> new PersistentScope(_Path, step, _Node, mode) { Origin = origin };

		public static bool AreEqual(ResolvedReference2 a, ResolvedReference2 b) => a.Equals(b);

		public bool Equals(ResolvedReference2 other) => _Path == other._Path && _Node.Equals(other._Node);
		public override bool Equals(object obj) => obj is ResolvedReference2 r && Equals(r);
		public override int GetHashCode() => _Path.GetHashCode() * 397 ^ _Node.GetHashCode();
		public static bool operator ==(ResolvedReference2 a, ResolvedReference2 b) => a.Equals(b);
		public static bool operator !=(ResolvedReference2 a, ResolvedReference2 b) => !a.Equals(b);

		public override string ToString() => _Node.IsValid ? _Path.FileName + ": " + _Node : _Path.FileName;
	}

	/// <summary>
	/// A part of a file given to the AI model with a request: which file and node, how much of it
	/// is quoted, and at which step of the session it was added and last edited.
	/// </summary>
	public struct PersistentScope : IEquatable<PersistentScope>
	{
		public DocumentPath FilePath;
		public VisitableNodeReference Node;
		public ReferencedNodeQuotingMode Mode;
		public PersistentScopeOrigin Origin;
		public int AddedAtStep;
		public int EditedAtStep;
		/// <summary>The scope is shown to the model, which must not edit it.</summary>
		public bool IsReadOnly;

		public PersistentScope(DocumentPath filePath, int step, VisitableNodeReference node, ReferencedNodeQuotingMode mode)
		{
			FilePath = filePath;
			Node = node;
			Mode = mode;
			Origin = null;
			AddedAtStep = EditedAtStep = step;
			IsReadOnly = false;
		}

		/// <summary>The scope covers the whole file rather than one node of it.</summary>
		public bool IsEntireFile => !Node.IsValid;

		public bool IsValid => FilePath.IsValid;

		public ResolvedReference2 ComputeKey() => new ResolvedReference2(FilePath, Node);

		/// <summary>The same scope in a file moved by <paramref name="translator"/>.</summary>
		public PersistentScope WithPathTransformation(Func<DocumentPath, DocumentPath> translator)
		{
			var copy = this;
			copy.FilePath = translator(FilePath);
			return copy;
		}

		public bool Equals(PersistentScope other) => ComputeKey() == other.ComputeKey() && Equals(Mode, other.Mode) && AddedAtStep == other.AddedAtStep && EditedAtStep == other.EditedAtStep && IsReadOnly == other.IsReadOnly;
		public override bool Equals(object obj) => obj is PersistentScope s && Equals(s);
		public override int GetHashCode() => ComputeKey().GetHashCode();

		public override string ToString() => FilePath.IsValid ? (IsEntireFile ? FilePath.FileName : Node.PrimaryName) : null;
	}

	/// <summary>How much of a referenced node is quoted to the AI model. The nested kinds are ranked: Full quotes more than the others.</summary>
	public abstract partial class ReferencedNodeQuotingMode
	{
		/// <summary>How much this mode quotes, to choose the larger of two modes.</summary>
		protected virtual int Rank => 0;

		/// <summary>
		/// True when the nodes that the quoted node refers to are not to be discovered and added
		/// for it: only a node quoted whole (Full) brings in the nodes its code uses.
		/// </summary>
		public bool SuppressAutoReferences => !(this is Full);

		/// <summary>The node is quoted whole.</summary>
		public sealed class Full : ReferencedNodeQuotingMode
		{
			public FullQuotingModeParameters Parameters { get; set; }

			protected override int Rank => 2;

			public override bool Equals(object obj) => obj is Full f && Equals(f.Parameters, Parameters);
			public override int GetHashCode() => Parameters?.GetHashCode() ?? 2;
		}

		/// <summary>The mode that quotes more of the node; null counts as quoting nothing.</summary>
		public static ReferencedNodeQuotingMode Max(ReferencedNodeQuotingMode a, ReferencedNodeQuotingMode b)
		{
			if (a == null)
				return b;
			if (b == null)
				return a;
			return b.Rank > a.Rank ? b : a;
		}
	}

	/// <summary>An error, warning or other message that points at a place of a source file, which the AI model may be asked to fix.</summary>
	public class ActionableReference
	{
		public ActionableReferenceKind Kind { get; set; }
		public DocumentPath Path { get; set; }
		public SourceCoordinates Location { get; set; }
		public string Text { get; set; }

		public override string ToString() => Path.FileName + "(" + (Location.Line + 1) + "): " + Text;
	}
}

/// <summary>Chooses how the references of a scope are quoted.</summary>
public interface IReferenceScopeOptions
{
	ReferencedNodeQuotingMode GetQuotingMode();
}

/// <summary>A file, or a node of it, that the user put in the context of an AI request.</summary>
public class DocumentContextItem
{
	public DocumentContextItem(DocumentPath path, RootedSemanticOutlineNode node)
	{
		RelativePath = path;
		OutlineNode = node;
	}

	public DocumentPath RelativePath { get; }
	/// <summary>The node, or null for the whole file.</summary>
	public RootedSemanticOutlineNode OutlineNode { get; }

	public ResolvedReference2 GenerateKey() => new ResolvedReference2(RelativePath, OutlineNode?.ToLookup() ?? default);

	public PersistentScope ToPersistentScope(ReferencedNodeQuotingMode mode, int step) => new PersistentScope(RelativePath, step, OutlineNode?.ToLookup() ?? default, mode);

	public override string ToString() => OutlineNode?.ToString() ?? RelativePath.FileName;
}
