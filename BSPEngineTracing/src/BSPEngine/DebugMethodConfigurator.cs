using System;

namespace BSPEngine
{
    /// <summary>
    /// The settings panel of a debug method, as the IDE's debug settings page hosts it: the page
    /// shows Control, hands in the stored configuration and reads Configuration back.
    /// </summary>
    public interface ICustomDebugMethodConfigurator
    {
        object Control { get; }
        object Configuration { get; }
        ICustomSettingsTypeProvider TypeProvider { get; }
        bool SupportsLiveVariables { get; }

        event EventHandler SettingsChanged;

        void SetConfiguration(object configuration, KnownInterfaceInstance context);

        /// <summary>
        /// Returns null when the settings can be used, else the text of the problem.
        /// </summary>
        string ValidateSettings();

        /// <summary>
        /// Returns true when the settings were changed so that the failed stub can be started again.
        /// </summary>
        bool TryFixSettingsFromStubError(IGDBStubInstance stub);
    }

    public interface ICustomDebugMethodConfigurator2 : ICustomDebugMethodConfigurator
    {
        void SetRemoteHostingContext(IRemoteHostingContext context);
    }

    /// <summary>
    /// Names the types of a debug method's configuration, so that the IDE can store it.
    /// </summary>
    public interface ICustomSettingsTypeProvider
    {
        Type[] SettingsObjectTypes { get; }
    }

    /// <summary>
    /// What the debug settings page gives the panel of a debug method.
    /// </summary>
    public interface IBSPConfiguratorHost
    {
        LoadedBSP.LoadedMCU MCU { get; }
        ProjectDebugContext DebugContext { get; }
        /// <summary>
        /// The other IDE's project files that the settings can be rebuilt from, or null.
        /// </summary>
        IInteropContext InteropContext { get; }
        void ReportException(Exception ex);
    }

    /// <summary>
    /// A debug probe that the IDE found connected, handed to the panel to preselect it.
    /// </summary>
    public class KnownInterfaceInstance
    {
        public string InterfaceID;
        public string SerialNumber;
    }

    /// <summary>
    /// A GDB stub (OpenOCD, the J-Link GDB server...) that the IDE started for a debug session.
    /// </summary>
    public interface IGDBStubInstance
    {
        /// <summary>
        /// What the stub printed before it failed.
        /// </summary>
        string OutputText { get; }
    }

    /// <summary>
    /// The machine that runs the debugged tools when the project is built and debugged remotely.
    /// </summary>
    public interface IRemoteHostingContext
    {
        bool FileExists(string path);
    }

    /// <summary>
    /// The project files of another IDE (such as a VS Code launch.json) read for their debug settings.
    /// </summary>
    public interface IInteropContext
    {
        /// <summary>
        /// Turns a path or command of the other IDE into one valid here (variables, folders).
        /// </summary>
        string ConvertToDestinationIfNeeded(string text);
    }

    /// <summary>
    /// The project being debugged, as the debug settings page sees it.
    /// </summary>
    public class ProjectDebugContext
    {
    }

    /// <summary>
    /// A project whose FLASH memory can also be programmed by a tool of its own.
    /// </summary>
    public class ExternallyProgrammableProjectDebugContext : ProjectDebugContext
    {
        public string ExternalProgrammingOptionName;
        public string ExternalProgrammingOptionHint;
    }

    public enum ProgramMode
    {
        Disabled,
        Enabled,
        Auto,
    }
}
