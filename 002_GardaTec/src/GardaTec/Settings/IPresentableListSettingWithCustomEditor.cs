using Dravidor.GUI.Portable.Lists;

namespace GardaTec.Settings
{
	/// <summary>
	/// A list setting whose items are edited with an editor of its own (a folder picker, a path
	/// box) instead of a plain text box: the settings view asks it for the editor of each item.
	/// </summary>
	public interface IPresentableListSettingWithCustomEditor
	{
		/// <summary>The view that edits one item through its editing context.</summary>
		object CreateItemEditor(IStringEditingContext context);
	}
}
