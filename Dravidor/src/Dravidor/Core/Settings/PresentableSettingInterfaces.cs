namespace Dravidor.Core.Settings
{
    /// <summary>
    /// A setting shown as an editable list of strings in the settings editor (its value is the
    /// list, through SettingValueBase&lt;string[]&gt;).
    /// </summary>
    public interface IPresentableListSetting
    {
    }

    /// <summary>
    /// A setting node that the settings editor shows as a row of its own, with the editor that its
    /// value type picks.
    /// </summary>
    public interface IPresentableSettingNode2
    {
    }
}
