using DravidorDevTools.Editor.Coordinates;

/// <summary>The symbol at a place of a document, which the debugger can watch or show in a tooltip.</summary>
public interface WatchRequestSink
{
	/// <summary>The expression that names the symbol; with <paramref name="qualified"/>, as the debugger can evaluate it out of its scope; null when there is none.</summary>
	string GetExpression(bool qualified);
	/// <summary>Where the symbol starts.</summary>
	SourceCoordinates GetPosition();
}
