namespace Dravidor.Core.Tools
{
    /// <summary>
    /// An event handler whose sender is typed.
    /// </summary>
    public delegate void TypedEventHandler<in TSender, in TArgs>(TSender sender, TArgs args);
}
