/// <summary>
/// The editor that shows the completion popups of a document it hosts.
/// </summary>
public interface ICompletionPopupHost
{
	void ShowCompletionPopup(CompletionPopupRequest request);
}
