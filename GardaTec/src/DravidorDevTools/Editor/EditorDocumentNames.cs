// The editor's document, its text and the text's change events stand under several names in the
// files; each name here is the same class as the one it points at.
global using EditorDocument2 = EditorDocument5;
global using EditorDocument4 = EditorDocument5;
global using DocumentCore = EditorDocument5;
global using DocumentModel = TextBuffer;
global using DocumentEditor = TextBuffer;
global using CheckpointContents = CheckpointParts;
global using ServiceBackend = IProjectItem;
global using ISettingsGroup = Dravidor.Core.Settings.IPresentableNode;
global using PollTimer = ITimerControl;
global using EditorControl = Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorPresenter;
global using EditorCapabilities = Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorPresenter;
global using IPopupContent = IOverlayContent;
global using AdvancedEditorPresenter = Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorPresenter;
global using DocumentChangeEventArgs = TextChangeEventArgs;
global using TextEditEventArgs = TextChangeEventArgs;
global using ModelChangedEventArgs = TextChangeEventArgs;
global using TextModelChangedEventArgs = TextChangeEventArgs;
global using LanguageBackend = ILanguageBackend;
global using IBackendClient = IBackendHost;
global using SessionContext = IndexSettings;
global using ILanguageDriver = IndexSettings;
global using SessionSegment = TracepointHandle;
global using ContextOwner = IDocumentOwner;
global using ArgumentHintSession = Dravidor.GUI.Portable.AdvancedEditor.ArgumentHintSession;
global using ErrorMarker = IDocumentReference;
global using RelatedItemLocation = IDocumentReference;
global using ChunkFlags = TokenFlags;
global using DocumentRenameArgs = DocumentRenamedEventArgs;
global using DevTreeNodeFlags = DravidorDevTools.Parsing.SemanticOutline.SemanticOutlineFlags;
global using ICustomElementSource = ILayoutPassSource;
global using ILayoutContext = IEditorViewState;
global using LayoutPassKind = LayoutPassPhase;
global using LayoutDestination = ElementLayer;
global using LayerArranger = LayoutSlot;
global using LayoutKind = PresenterKind;
global using ILayoutElementArrange = ILayoutPresenter;
global using ILayoutElementCleanup = IEditorAttachable;

using System.Collections.Generic;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;


/// <summary>Who makes an edit of a text: the change events name it as their source.</summary>
public interface ChangeSource
{
}

/// <summary>When a handler of the edits of a text is called: the later ones after the normal ones.</summary>
public enum HandlerPriority
{
	Normal,
	Late,
}

public enum ChangeHandlerPriority
{
	Normal,
	Late,
}

public enum EventDeliveryPriority
{
	Normal,
	Background,
}

public enum EventPriority
{
	High,
	Normal,
	Low,
}

/// <summary>A priority given in milliseconds of delay: the greater, the later.</summary>
public enum DelayPriority
{
	Immediate = 0,
}

/// <summary>Which characters count as part of a word when its extent is looked for.</summary>
public enum WordExtentsOptions
{
	None,
	IncludeDots,
}

/// <summary>
/// The language backend of an editor document: its tokenizer, the word extents it finds, what it
/// does on a click with modifier keys and how it indents a new line.
/// </summary>
public interface DocumentBackendBase
{
	ILexer Tokenizer { get; }
	LexerLineInput CreateTokenizationRequestTemplate();
	SourceRange GetWordExtents(SourceCoordinates position, WordExtentsOptions options);
	void HandleClickWithModifiers(ClickModifiersArgs args);

	/// <summary>A backend that does not indent leaves the new line as the editor made it.</summary>
	IndentationResult<IndentationEdit> HandleSmartIndentation(SourceCoordinates position, string insertedText, EditingParameters parameters) => default(IndentationResult<IndentationEdit>);
}

/// <summary>What a document tells the editor that hosts it: its backend and its editing settings.</summary>
public interface IEditorBackendHost
{
	void SetBackend(DocumentBackendBase backend);
	EditingParameters GetEditingParameters();
}

/// <summary>The view of a document that shows its folded regions.</summary>
public interface IOutliningView
{
	void RaiseStructureServiceChanged(bool hasCollapsedRegions);
}

/// <summary>Finds the position of the text under a point of the view.</summary>
public interface ITextViewHitTest
{
	SourceCoordinates HitTest(object point);
}

/// <summary>Converts a marker on the laid-out text to a position of the text.</summary>
public interface ITextView
{
	SourceCoordinates VisualToSource(ReviewMarker position);
}

/// <summary>What a click on the text of a document refers to (an error underlined there, say).</summary>
public interface IDocumentReference
{
}

/// <summary>Marks the objects whose changes change the layout of the view.</summary>
public interface ILayoutChangeSource
{
}

/// <summary>Classes of the characters of source text.</summary>
public static class CharClassifier
{
	/// <summary>Letters, digits and '_' make up identifiers.</summary>
	public static bool IsIdentifierChar(char c) => char.IsLetterOrDigit(c) || c == '_';

	/// <summary>Letters and '_' start identifiers.</summary>
	public static bool IsIdentifierStartChar(char c) => char.IsLetter(c) || c == '_';

	/// <summary>True when the text at <paramref name="offset"/> starts a new word: at the start of the line or after a character that is no part of an identifier.</summary>
	public static bool IsAfterSeparator(string line, int offset)
	{
		if (line == null || offset <= 0)
			return true;
		return !IsIdentifierChar(line[System.Math.Min(offset, line.Length) - 1]);
	}
}
