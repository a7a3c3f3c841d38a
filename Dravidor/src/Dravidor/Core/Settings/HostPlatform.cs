namespace Dravidor.Core.Settings
{
    /// <summary>
    /// The operating system the program runs on.
    /// </summary>
    public enum HostPlatform
    {
        Windows,
        Linux,
        MacOS,
        MacOSX = MacOS,
    }
}
