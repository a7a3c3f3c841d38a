/*
 * Creates the shared services the IDE needs and then builds the main controller through a fixed
 * series of load stages. The constructor throws when the base directory is missing. CreateIde
 * reports each stage to the optional logger and lets the callback register clients before tree
 * files load. It then registers the GUI Elements theme and applies it.
 */
using System;
using System.Reflection;

public class IdeBootstrapper
{
    public readonly ErrorReporter2 dockManager;
    public readonly ThemeHost registry;
    public readonly ViewDescriptor host;
    public readonly DiagnosticsLogger components;
    public readonly CommandHost binder;
    public readonly BaseDirectories baseDirectory;
    public readonly string ideName;
    public IdeBootstrapper(ViewDescriptor host, Assembly assembly, BaseDirectories baseDirectory, string productVersion)
    {
        this.host = host;
        this.baseDirectory = baseDirectory;
        // Throws before the logger, command host, error reporter and theme host are created.
        if (!baseDirectory.Exists())
            throw new System.Exception("Missing base directory");
        ideName = productVersion;
        components = new DiagnosticsLogger();
        // The command host shares the same DiagnosticsLogger instance as components.
        binder = new CommandHost(components);
        dockManager = new ErrorReporter2(host.Id, assembly, null)
        {
            GenericCommandLogIsVisible = true
        };
        registry = new ThemeHost();
    }
    public MainController CreateIde(ILoadLogger logger, Action<MainController, ILoadLogger> RegistrationCallback)
    {
        if (logger != null)
            logger.LogLoadingStage("Creating IDE", 2);
        MainController controller = new MainController(this);
        controller.Owner.SetLoadingDocuments(true);
        if (logger != null)
            logger.LogLoadingStage("Registering clients", 3);
        // Runs after document loading is flagged and before LoadTreeFiles, so registered clients
        // are in place when the tree files load.
        RegistrationCallback?.Invoke(controller, logger);
        if (logger != null)
            logger.LogLoadingStage("Initializing IDE", 7);
        controller.LoadTreeFiles(logger);
        if (logger != null)
            logger.LogLoadingStage("Loading brushes", -1);
        controller.Owner.Themes.RegisterSettingsFolder("GUI Elements", GuiElementsTheme.DefaultInstance);
        controller.Owner.Globals.LoadFromNode(GuiElementsTheme.DefaultInstance.CreateElement());
        if (logger != null)
            logger.LogLoadingStage("Creating presenter", 8);
        return controller;
    }
}
