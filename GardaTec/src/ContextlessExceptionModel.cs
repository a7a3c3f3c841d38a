/// <summary>
/// The model of the page shown in place of source code when the debugger reports an error that
/// has no source location: the error's title and its details.
/// </summary>
public interface ContextlessExceptionModel
{
	string ErrorTitle { get; }
	string ErrorDetails { get; }
}
