using DravidorDevTools.Debugging;

/// <summary>
/// A detail of a debugged expression (its memory, its text, its plot) that a view asks the IDE to
/// open; the typed wrappers say which.
/// </summary>
public abstract class DetailWrapperBase
{
}

namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// The detail of an expression whose value is text (a string, a command line).
	/// </summary>
	public interface IStringExpressionDetail : DebugExpressionDetail
	{
	}
}
