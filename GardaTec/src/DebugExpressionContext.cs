using System.Windows.Controls;
using Dravidor.Core.BinaryFiles;
using DravidorDevTools.Debugging;

/// <summary>
/// What the debugger's expression views (tooltips, watch popups, their menus) share: the debug
/// session, the value formatting settings and the expression preferences, and the context menu
/// that the open popup shows.
/// </summary>
public class DebugExpressionContext
{
	public readonly DebuggerSession Session;
	public readonly PreferenceHolder<DebuggerExpressionSettings> ExpressionSettings;
	public readonly PreferenceStore<DebuggerExpressionPreferences> ExpressionPreferences;
	ContextMenu _PopupContextMenu;

	public DebugExpressionContext(DebuggerSession session, PreferenceHolder<DebuggerExpressionSettings> expressionSettings, PreferenceStore<DebuggerExpressionPreferences> expressionPreferences)
	{
		Session = session;
		ExpressionSettings = expressionSettings;
		ExpressionPreferences = expressionPreferences;
	}

	public DebuggerSession Api => Session;

	public PreferenceHolder<DebuggerExpressionPreferences> PreferenceItem => ExpressionPreferences;

	/// <summary>
	/// The formatting of the normal or the extended form, as the preferences choose.
	/// </summary>
	public PortableValueFormattingOptions GetFormattingOptions() => ExpressionSettings.Value.GetEffectiveFormattingOptions(ExpressionPreferences.Value.UseExtendedFormat);

	/// <summary>
	/// Remembers the context menu that the expression views fill, so that a popup can tell whether
	/// it is open.
	/// </summary>
	public void SetPopupContextMenu(ContextMenu menu) => _PopupContextMenu = menu;

	public ContextMenu GetPopupContextMenu() => _PopupContextMenu;
}
