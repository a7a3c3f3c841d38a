using DravidorDevTools.Editor.Coordinates;

/// <summary>
/// A language service that reads source files on its own (its index): it tokenizes a file
/// snapshot into the stored form a debug session replays, and finds the symbol at a position of
/// an editor for the debugger's watch and definition commands.
/// </summary>
public interface IDecoder
{
	/// <summary>The tokenized document of the snapshot; stops early when the status says it was cancelled.</summary>
	Folding.DocumentData TokenizeSnapshot(ITraceSource source, CancelFlag status);
	/// <summary>The symbol at the position, or null.</summary>
	WatchRequestSink FindSymbolAt(IEditorSelection selection, SourceCoordinates position, object options);
}
