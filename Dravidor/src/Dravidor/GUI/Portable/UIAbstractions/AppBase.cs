namespace Dravidor.GUI.Portable.UIAbstractions
{
    /// <summary>The base of the objects that host an application's windows.</summary>
    public abstract class AppBase
    {
    }
}
