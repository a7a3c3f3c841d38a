/*
 * A retry menu entry exposes a kind and text; None is the zero default.
 */
namespace ObroVex.GUI.Models
{
	public interface IRetryMenuElement
	{
		RetryMenuItemKind Kind { get; }
		string Text { get; }
	}

	public enum RetryMenuItemKind
	{
		None,
		Replay,
		Restore,
		Plan,
	}
}
