/*
 * Extends a presentable list setting whose value is a string array with a factory for a per-item
 * editor.
 */
namespace Dravidor.GUI.Portable.Lists;

public interface IPresentableListSettingWithCustomEditor : Dravidor.Core.Settings.IPresentableListSetting, SettingValueBase<string[]>, ISettingValue, Dravidor.Core.Settings.IBoundSettingNode, Dravidor.Core.Settings.IPresentableSettingNode2, Dravidor.Core.Trees.Presentable.IPresentableTreeNodeWithHighlightBlocks, TreeNode, IExpandable
{
    /// <summary>
    /// Returns object, so the editor's concrete type is left to the implementer; the context gives
    /// it the item's text.
    /// </summary>
    object CreateItemEditor(IStringEditingContext context);
}
