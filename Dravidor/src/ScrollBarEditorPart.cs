/*
 * Wraps an AdvancedScrollBar as a bottom-edge editor adornment. Setting the write-only ShouldShow
 * toggles the bar's visibility through KeyEventHooks.
 */
using Avalonia.Controls;
using Dravidor.GUI.Portable.AdvancedEditor;

public class ScrollBarEditorPart : IScrollBarAdornment, IEditorAdornment
{
	private readonly AdvancedScrollBar m_Control = new AdvancedScrollBar();
	public AdvancedScrollBar ScrollBar => m_Control;
	public Control Control => ScrollBar;
	public int Order => 0;
	public PortableDirection Edge => PortableDirection.Bottom;
	public bool ShouldShow
	{
		set => KeyEventHooks.SetIsVisible(ScrollBar, value);
	}
}
