using System;

/// <summary>Which kinds of text a diff view colours.</summary>
public enum DiffTextKind
{
	Unchanged,
	Equal = Unchanged,
	Inserted,
	Deleted,
	Modified,
}

/// <summary>How a document is opened for an edit; OpenInSecondaryPane also opens it in the secondary pane.</summary>
[Flags]
public enum EditorMode
{
	Default = 0,
	Create = 1,
	OpenOrCreate = 2,
	OpenInSecondaryPane = 4,
}

/// <summary>What a symbol lookup looks for.</summary>
public enum SymbolSearchType
{
	DeclarationOnly,
	FunctionDefinition,
	References,
	Overrides,
	ChildTypes,
	VariableType,
}

/// <summary>How a line of an edited file compares with the file before the edit.</summary>
public enum TaggedLineKind
{
	Unchanged,
	Inserted,
	Deleted,
}

/// <summary>The parts of a document a checkpoint keeps: Text its text, Outline its outline.</summary>
[Flags]
public enum CheckpointParts
{
	None = 0,
	Text = 1,
	Outline = 2,
	/// <summary>Only the undo state (always captured).</summary>
	UndoStateOnly = None,
	/// <summary>The text and the outline as well.</summary>
	Full = Text | Outline,
}

/// <summary>A navigation key that the search overlay handles.</summary>
public enum SearchNavigationKey
{
	Escape,
	Enter,
}

/// <summary>Where an overlay is shown over the editor.</summary>
public enum OverlayPlacement
{
	Default,
}

/// <summary>How offsets are matched to coordinates: only exact positions.</summary>
public enum MatchMode
{
	Exact,
}

/// <summary>The order results of different kinds are sorted in.</summary>
public enum SortPriority
{
	Symbols,
	Files,
}

/// <summary>The state of a document shown in the workspace.</summary>
public static class VisualDocumentState
{
	public enum Kind
	{
		DocumentModified,
		BackgroundModification,
	}
}

namespace DravidorDevTools.Editor.Interfaces
{
	/// <summary>How a code annotation was activated: which action of its menu or click.</summary>
	public enum ActivationKind
	{
		None,
		Default,
		Primary,
		ContextWindow,
		Fulltext,
		AddBrief,
		AddFull,
		HighlightCode,
		ToggleNote,
	}
}

namespace DravidorDevTools.Editor.Coordinates
{
	/// <summary>What typing a token starts: a completion list or a signature hint.</summary>
	[Flags]
	public enum LexTokenFlags
	{
		None = 0,
		CompletionTrigger = 1,
		SignatureTrigger = 2,
	}

	/// <summary>Options of a tokenization request.</summary>
	[Flags]
	public enum ScanFlags
	{
		None = 0,
	}

	/// <summary>A token type that knows its token kind (what the exporters write for a token).</summary>
	public abstract class TokenBase
	{
		public abstract TokenKind Kind { get; }

		public TokenKind GetKind() => Kind;
	}

	/// <summary>The kinds of tokens of C-like code.</summary>
	public enum TokenKind
	{
		Other,
		Whitespace,
		PreprocessingDirective,
		Identifier,
		Keyword,
		AccessSpecifier,
		Comment,
		NumericConstant,
		StringLiteral,
		CharacterLiteral,
	}
}

namespace DravidorDevTools.Parsing.SemanticOutline
{
	/// <summary>Properties of a node of a semantic outline.</summary>
	[Flags]
	public enum SemanticOutlineFlags
	{
		None = 0,
		/// <summary>A change of the node changes what depends on it.</summary>
		Impactful = 1,
		/// <summary>A blank line follows the node.</summary>
		FollowedByBlankLine = 2,
		/// <summary>The node has to move before the nodes that use it.</summary>
		HoistRequired = 4,
		/// <summary>The node is the body of its parent (a function's block), which the outline shows in bold.</summary>
		NodeBody = 8,
		/// <summary>The node is a symbol that the outline filter can find.</summary>
		FilterableSymbol = 16,
	}
}

/// <summary>How the backend of a source document is refreshed.</summary>
[Flags]
public enum BackendRefreshFlags
{
	None = 0,
	/// <summary>The backend is disposed.</summary>
	DropBackend = 1,
	/// <summary>The language driver makes a new backend.</summary>
	RecreateBackend = 2,
	/// <summary>The document is reparsed even while it is not shown.</summary>
	ForceReparse = 4,
}

/// <summary>When a source document is reparsed besides while it is edited.</summary>
[Flags]
public enum ParseModeFlags
{
	None = 0,
	ReparseOnSave = 1,
}

/// <summary>What a status message of a service is about.</summary>
public enum StatusCategory
{
	General,
	Parsing,
	Indexing,
}
