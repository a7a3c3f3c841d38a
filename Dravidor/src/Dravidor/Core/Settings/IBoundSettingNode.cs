namespace Dravidor.Core.Settings
{
    /// <summary>
    /// A node of a settings tree that is bound to a stored value or to a group of them.
    /// </summary>
    public interface IBoundSettingNode
    {
        string Name { get; }
    }
}
