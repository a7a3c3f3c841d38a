/*
 * Keeps a registry of dockable tool windows, keyed by enum value, and creates each window lazily
 * through a factory registered for that value. It then shows the window at a remembered or default
 * dock location and saves and restores those locations across workspaces. The constructor fills
 * one slot table per enum type: plain panel factories go through RegisterToolWindow, and model
 * factories go through RegisterPortableToolWindow, which wraps each model in a ToolWindowAdapter.
 * An open request runs OpenToolWindow, then GetData, then ShowToolWindow, which reuses a shown
 * instance or asks the slot to create one and hands it to the dock controller. Locations loaded at
 * startup seed new instances, ApplyLocations rebuilds a perspective from saved and workspace
 * lists, and OnWorkspaceCleared merges the current locations back into the settings file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Dravidor.Core.Collections;
using Dravidor.Core.Tools;
using Dravidor.DockingFramework;
using Dravidor.IDE.GUI.Root;
using Dravidor.IDE.GUI.ToolWindows;
using Dravidor.ObjectSystem;
using GardaTec.Debugging.ToolWindows;
using GardaTec.Search;
using Dock = System.Windows.Controls.Dock;

/// <summary>
/// Owns every ToolWindowSlot. A slot is one registered window kind, and it holds one instance per
/// instance path, so the same kind can be open several times under different paths.
/// </summary>
public class ToolWindowManager : DocumentHostBase
{
    private MainController _Controller;
    /// <summary>
    /// Slot tables keyed by the enum type. GetData uses this map to resolve a boxed enum value.
    /// </summary>
    private Dictionary<Type, IToolWindowSlots> _ToolWindowsByEnumType;
    /// <summary>
    /// The same tables keyed by the enum type's simple name. FindSlot uses this map to resolve the
    /// Kind string of a ToolWindowKey read from a saved layout. GetSlotTable always fills both maps
    /// together, and this map keeps the last table registered for a given name.
    /// </summary>
    private Dictionary<string, IToolWindowSlots> _ToolWindowByEnumName;
    /// <summary>
    /// Null when no location file exists, when loading failed, or after ClearSavedLocations. Slots
    /// and instances read it only at the moment they create an instance, to seed that instance's
    /// per-perspective locations.
    /// </summary>
    private Dictionary<ToolWindowKey, ToolWindowLocationRecord> _SavedLocations;
    /// <summary>
    /// Parent command group; the portable window factories create each model's command node as a
    /// child of it.
    /// </summary>
    private readonly ICommandGroup _AuxiliaryWindows;
    /// <summary>
    /// Combined with the settings directory both when loading at startup and when saving in
    /// OnWorkspaceCleared, so both use the same file.
    /// </summary>
    private const string LocationFileName = "ToolWindowLocations.xml";
    private const bool ShowDockPanelDebugState = false;

    /// <summary>
    /// Resolves a boxed enum value to its slot: the value's runtime type picks the table and its
    /// integer value picks the entry. For example, CommonToolWindowType.Outline selects the
    /// CommonToolWindowType table and the entry at (int)Outline. Returns null for a null value or
    /// an enum type that was never registered.
    /// </summary>
    private ToolWindowSlot GetData(object slotID)
    {
        if (slotID == null)
            return null;
        IToolWindowSlots slots;
        // Convert.ToInt32 on a boxed enum yields its underlying integer, which is the same index
        // that SetSlot used when registering.
        if (_ToolWindowsByEnumType.TryGetValue(slotID.GetType(), out slots))
            return slots.GetSlot(Convert.ToInt32(slotID));
        return null;
    }

    /// <summary>
    /// Registers the two command targets and loads saved locations, then registers every built-in
    /// window kind with its default dock location. Finally it subscribes to the workspace and
    /// symbol-index events.
    /// </summary>
    public ToolWindowManager(MainController controller, SystematicScope scope) : base(scope)
    {
        _ToolWindowsByEnumType = new Dictionary<Type, IToolWindowSlots>();
        _ToolWindowByEnumName = new Dictionary<string, IToolWindowSlots>();
        _Controller = controller;
        ErrorReporter.RegisterCommandTarget(SystematicNode, new CommandTargetImpl(this), CommandFlags.None);
        ErrorReporter.RegisterCommandTarget(SystematicNode, new DebugCommandTargetImpl(this), CommandFlags.None);
        // Must run before the SetSlot calls below. Each ToolWindowSlot constructor reads
        // _SavedLocations to seed its first instance, so a slot made earlier would start without
        // its saved positions.
        LoadSavedLocations();

        // Each default location names the main-window side the window docks to. QuickProperties
        // adds a SubDock under its right-side location, so it opens nested below the other
        // right-docked windows.
        IToolWindowSlots commonWindows = GetSlotTable<CommonToolWindowType>();
        commonWindows.SetSlot(CommonToolWindowType.Files, DockableObjectLocation.DockedAtMainWindow(Dock.Right), d => new FilesToolWindow(d).Model);
        commonWindows.SetSlot(CommonToolWindowType.Outline, DockableObjectLocation.DockedAtMainWindow(Dock.Left), d => new OutlineToolWindow(d).Model);
        commonWindows.SetSlot(CommonToolWindowType.DiagnosticsConsole, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom), d => new DiagnosticsToolWindow(d).Model);
        commonWindows.SetSlot(CommonToolWindowType.Symbols, DockableObjectLocation.DockedAtMainWindow(Dock.Left), d => new GlobalSymbolsToolWindow(d).Model);
        commonWindows.SetSlot(CommonToolWindowType.Output, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom), d => new Dravidor.IDE.GUI.ToolWindows.Building.OutputToolWindow(d).Model);
        commonWindows.SetSlot(CommonToolWindowType.Errors, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom), d => new Dravidor.IDE.GUI.ToolWindows.Building.ErrorListToolWindow(d).Model);
        commonWindows.SetSlot(CommonToolWindowType.QuickProperties, DockableObjectLocation.DockedAtMainWindow(Dock.Right).SubDock(Dock.Bottom, 0.33), d => new QuickPropertiesToolWindow(d).Model);

        // DiagnosticToolWindowType gets its own table, so its integer values do not collide with
        // those of CommonToolWindowType.
        GetSlotTable<DiagnosticToolWindowType>().SetSlot(DiagnosticToolWindowType.OutlineDiagnostics, DockableObjectLocation.DockedAtMainWindow(Dock.Right), d => new Dravidor.IDE.GUI.ToolWindows.Diagnostics.OutlineDiagnosticsToolWindow(d).Model);

        // Assigned before any portable registration. The factory lambdas only read this field when
        // a window is first opened, and they attach their child nodes to it.
        _AuxiliaryWindows = SystematicNode.AddTarget("AuxiliaryWindows", null);
        RegisterPortableToolWindow(PortableToolWindowType.SearchResults, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom), CreateSearchResultsWindow);
        RegisterPortableToolWindow(PortableToolWindowType.SymbolResults, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom), CreateSymbolResultsWindow);

        // Created once and captured by the factory below, so every terminal window instance shares
        // this one connection object.
        TerminalIntegration terminalConnection = new TerminalIntegration(controller);
        RegisterPortableToolWindow(PortableToolWindowType.Terminal, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom),
            r => new GardaTec.Terminal.SmartTerminalToolWindow.ModelImpl(terminalConnection, ErrorReporter.CreateChild(_AuxiliaryWindows, null), _Controller.core.Reporter));
        RegisterPortableToolWindow(PortableToolWindowType.SerialPort, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom), CreateSerialPortWindow);

        // Captured once and shared by all the watch-style factories and by the CPU registers
        // factory.
        RecordManager symbolSource = _Controller.core.Debugger.Sessions.Records;
        // Watch, Locals, AutoWatch, Globals and RTOSObjects build the same model type and differ
        // only in the last provider argument; Watch passes null there. OpenWatchWindow is handed
        // in so a watch model can open another Watch instance by path.
        RegisterPortableToolWindow(PortableDebugToolWindowType.Watch, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom).SubDock(Dock.Left, 0.5),
            r => new WatchToolWindow.ModelImpl(r.Ide, _AuxiliaryWindows.AddChild(null, null), r.InstancePath, _Controller.core.Debugger.Evaluator, OpenWatchWindow, _Controller.CreateWatchSettings(), symbolSource, null));
        RegisterPortableToolWindow(PortableDebugToolWindowType.Locals, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom).SubDock(Dock.Left, 0.5),
            r => new WatchToolWindow.ModelImpl(r.Ide, _AuxiliaryWindows.AddChild(null, null), r.InstancePath, _Controller.core.Debugger.Evaluator, OpenWatchWindow, _Controller.CreateWatchSettings(), symbolSource, _Controller.core.Debugger.LocalsProvider));
        RegisterPortableToolWindow(PortableDebugToolWindowType.AutoWatch, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom).SubDock(Dock.Left, 0.5),
            r => new WatchToolWindow.ModelImpl(r.Ide, _AuxiliaryWindows.AddChild(null, null), r.InstancePath, _Controller.core.Debugger.Evaluator, OpenWatchWindow, _Controller.CreateWatchSettings(), symbolSource, _Controller.core.Debugger.AutoWatchProvider));
        RegisterPortableToolWindow(PortableDebugToolWindowType.Globals, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom).SubDock(Dock.Left, 0.5),
            r => new WatchToolWindow.ModelImpl(r.Ide, _AuxiliaryWindows.AddChild(null, null), r.InstancePath, _Controller.core.Debugger.Evaluator, OpenWatchWindow, _Controller.CreateWatchSettings(), symbolSource, _Controller.core.Debugger.GlobalsProvider));
        RegisterPortableToolWindow(PortableDebugToolWindowType.RTOSObjects, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom).SubDock(Dock.Left, 0.5),
            r => new WatchToolWindow.ModelImpl(r.Ide, _AuxiliaryWindows.AddChild(null, null), r.InstancePath, _Controller.core.Debugger.Evaluator, OpenWatchWindow, _Controller.CreateWatchSettings(), symbolSource, _Controller.core.Debugger.RtosProvider));
        // The debug windows split the bottom dock area with SubDock(Left, 0.5) or SubDock(Right,
        // 0.5), and ApplyLocations later orders them by these locations.
        RegisterPortableToolWindow(PortableDebugToolWindowType.Graphs, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom).SubDock(Dock.Right, 0.5), CreateGraphWindow);
        RegisterPortableToolWindow(PortableDebugToolWindowType.CallStack, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom).SubDock(Dock.Right, 0.5), CreateCallStackWindow);
        RegisterPortableToolWindow(PortableDebugToolWindowType.Threads, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom).SubDock(Dock.Left, 0.5), CreateThreadsWindow);
        RegisterPortableToolWindow(PortableDebugToolWindowType.Memory, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom).SubDock(Dock.Right, 0.5), CreateMemoryWindow);
        RegisterPortableToolWindow(PortableDebugToolWindowType.CPURegisters, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom).SubDock(Dock.Right, 0.5),
            r => new CPURegistersToolWindow.ModelImpl(r.Ide, _AuxiliaryWindows.AddChild(null, null), _Controller.CreateWatchSettings(), _Controller.core.Debugger.RegistersProvider, symbolSource));
        RegisterPortableToolWindow(PortableDebugToolWindowType.Timeline, DockableObjectLocation.DockedAtMainWindow(Dock.Left), CreateTimelineWindow);
        RegisterPortableToolWindow(PortableDebugToolWindowType.Tracepoints, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom).SubDock(Dock.Left, 0.5), CreateTracepointsWindow);
        RegisterPortableToolWindow(PortableDebugToolWindowType.RecordedStepComments, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom).SubDock(Dock.Left, 0.5), CreateRecordedStepCommentsWindow);
        // Breakpoints registers a panel factory directly, so its window is not wrapped in a
        // ToolWindowAdapter and GetToolWindow returns the panel itself.
        RegisterToolWindow(DebugToolWindowType.Breakpoints, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom).SubDock(Dock.Right, 0.5), d => new Dravidor.IDE.GUI.ToolWindows.Debugging.BreakpointsToolWindow(d).Model);

        // Clearing the workspace triggers saving of the current window locations. Each symbol
        // publish routes its result group into the Symbols window.
        _Controller.core.Workspace.Cleared += OnWorkspaceCleared;
        _Controller.core.SymbolIndex.ResultsPublished += OnSymbolResultsPublished;
    }

    /// <summary>
    /// The request's instance path does two jobs: it selects the terminal through GetTerminal and
    /// it identifies this window instance. OpenSerialPort builds that path from a port name, so
    /// each port maps to its own window.
    /// </summary>
    private GardaTec.Terminal.LowLevel.LowLevelTerminalToolControl.ModelImpl CreateSerialPortWindow(PortableToolWindowRequest request)
    {
        return new GardaTec.Terminal.LowLevel.LowLevelTerminalToolControl.ModelImpl(ErrorReporter.CreateChild(_AuxiliaryWindows, null), _Controller, _Controller.core.SerialPorts.Monitor, _Controller.GetTerminal(request.InstancePath), request.InstancePath);
    }

    /// <summary>
    /// Callback given to watch models. It opens the Watch instance for instancePath, or brings
    /// forward the one already shown, and discards the returned model.
    /// </summary>
    private void OpenWatchWindow(string instancePath)
    {
        GetToolWindow<PortableDebugToolWindowType, WatchToolWindow.ModelImpl>(PortableDebugToolWindowType.Watch, VisibilityMode.Visible, instancePath);
    }

    /// <summary>
    /// Callback given to graph models, the counterpart of OpenWatchWindow for the Graphs kind.
    /// </summary>
    private void OpenGraphWindow(string instancePath)
    {
        GetToolWindow<PortableDebugToolWindowType, GraphToolWindow.ModelImpl>(PortableDebugToolWindowType.Graphs, VisibilityMode.Visible, instancePath);
    }

    [Synchronized]
    public void RegisterToolWindow<T>(T type, DockableObjectLocation defaultLocation, Func<ToolWindowDescriptor, ToolWindowPanel> factory) where T : struct, Enum
    {
        GetSlotTable<T>().SetSlot(type, defaultLocation, factory);
    }

    [Synchronized]
    public void RegisterPortableToolWindow<T>(T type, DockableObjectLocation defaultLocation, Func<PortableToolWindowRequest, IToolWindow2> createModel) where T : struct, Enum
    {
        GetSlotTable<T>().SetSlot(type, defaultLocation, descriptor =>
        {
            // A null model throws here. The exception leaves through GetOrCreateWindow and
            // ShowToolWindow to whoever asked for the window.
            IToolWindow2 model = createModel(new PortableToolWindowRequest(descriptor.Ide, descriptor.Title)) ?? throw new Exception("Failed to create the tool window");
            return new ToolWindowAdapter(descriptor, model);
        });
    }

    /// <summary>
    /// A missing file leaves _SavedLocations null. Any load error is reported and swallowed, which
    /// also leaves it null, so all windows fall back to their registered default locations.
    /// </summary>
    private void LoadSavedLocations()
    {
        string path = Path.Combine(_Controller.core.SettingsDirectory, LocationFileName);
        try
        {
            if (File.Exists(path))
            {
                _SavedLocations = ToolWindowLocationList.FromFile(path).LocationDictionary;
            }
        }
        catch (Exception ex)
        {
            ErrorReporter.ReportException(this, ex, "failed to load " + path);
        }
    }

    /// <summary>
    /// Writes one record per instance of every slot into the list and skips records whose IsValid
    /// is false. Keys already in the list are overwritten; keys this manager does not know are
    /// kept. For example, a file holding Outline and Terminal records merged with a manager that
    /// has only Outline leaves Terminal untouched and replaces Outline.
    /// </summary>
    public void MergeLocationsInto(ToolWindowLocationList list)
    {
        // EnsureNotNull guards against a slot returning a null array, so SelectMany never
        // enumerates null.
        foreach (ToolWindowLocationRecord record in GetAllSlots().SelectMany(s => DataExtensions.EnsureNotNull<ToolWindowLocationRecord>(s.ExportLocationRecords())).Where(r => r.IsValid))
        {
            list.LocationDictionary[record.Key] = record;
        }
    }

    /// <summary>
    /// Flattens every table's non-empty entries. The sequence is lazy, so it reflects the tables at
    /// the time it is enumerated.
    /// </summary>
    private IEnumerable<ToolWindowSlot> GetAllSlots()
    {
        return _ToolWindowsByEnumType.Values.SelectMany(slots => slots.GetSlotEntries());
    }

    /// <summary>
    /// Read-modify-write of the location file. It merges into what the file already holds, so
    /// records for windows this manager does not know survive. Every error, including a final
    /// failed retry, is swallowed by the outer catch, and nothing is reported.
    /// </summary>
    private void OnWorkspaceCleared(object sender, EventArgs e)
    {
        try
        {
            string path = Path.Combine(_Controller.core.SettingsDirectory, LocationFileName);
            // Creates the settings directory on first save. Without it, FileMode.OpenOrCreate
            // would fail on a missing folder.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // FileShare.None keeps other handles out between reading and rewriting.
                    // OpenOrCreate starts an empty file when none exists yet.
                    using (FileStream stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        ToolWindowLocationList locations = ToolWindowLocationList.FromStream(stream);
                        MergeLocationsInto(locations);
                        // Rewinds so the merged list overwrites the old content from the start of
                        // the file.
                        stream.Position = 0;
                        locations.SaveToStream(stream);
                        // Truncates leftovers when the new content is shorter. For example, old
                        // content of 5000 bytes rewritten with 4200 bytes would otherwise keep 800
                        // stale bytes after the new XML.
                        stream.SetLength(stream.Position);
                        break;
                    }
                }
                catch (IOException ex) when (ex.HResult == unchecked((int)0x80070020) && attempt < 5)
                {
                    Thread.Sleep(100);
                }
            }
        }
        catch
        {
        }
    }

    [Synchronized]
    private IToolWindowSlots GetSlotTable<T>() where T : struct, Enum
    {
        IToolWindowSlots slots;
        if (!_ToolWindowsByEnumType.TryGetValue(typeof(T), out slots))
        {
            slots = new ToolWindowSlotTable<T>(this);
            _ToolWindowsByEnumType[typeof(T)] = slots;
            _ToolWindowByEnumName[typeof(T).Name] = slots;
        }
        return slots;
    }

    /// <summary>
    /// The enum is boxed for GetData. An unregistered value gives a null slot, and ShowToolWindow
    /// then returns null.
    /// </summary>
    private ToolWindowPanel OpenToolWindow<TEnum>(TEnum type, VisibilityMode mode, string instancePath)
    {
        return ShowToolWindow(GetData(type), mode, instancePath, null, null);
    }

    /// <summary>
    /// Returns the models of this kind's windows that currently sit in a dock spot, matching either
    /// the panel itself or an adapter's Model against TModel. Returns null when the slot or its
    /// window array is missing; windows of another type are dropped.
    /// </summary>
    public TModel[] GetInstancesOfType<TEnum, TModel>(TEnum type) where TModel : class
    {
        ToolWindowSlot slot = GetData(type);
        if (slot == null)
            return null;
        ToolWindowPanel[] windows = slot.GetAllWindows();
        if (windows == null)
            return null;

        return DataExtensions.WhereNotNullArray<TModel>(windows.Select(w => w is TModel model ? model : (w as ToolWindowAdapter)?.Model as TModel));
    }

    /// <summary>
    /// Reuses a shown instance first, without moving it. Otherwise it creates or reactivates the
    /// instance and docks it, where an explicit location overrides the one the instance remembers.
    /// A null slot falls through to default(ToolWindowResult), whose Window is null, so the call
    /// returns null.
    /// </summary>
    private ToolWindowPanel ShowToolWindow(ToolWindowSlot slot, VisibilityMode mode, string instancePath, DockableObjectLocation location = null, StringBuilder log = null)
    {
        ToolWindowPanel existing = slot?.TryGetExistingWindow(instancePath, mode);
        if (existing != null)
            return existing;

        // GetOrCreateWindow throws when the instance is alive, that is, its window is visible but
        // TryGetExistingWindow could not show it in the requested mode.
        ToolWindowResult result = slot?.GetOrCreateWindow(instancePath) ?? default(ToolWindowResult);
        if (result.Window != null)
        {
            DockableObjectLocation targetLocation = location ?? result.Location;
            _Controller.DockController.ShowWindow(result.Window, targetLocation, mode);
            if (log != null)
            {
                // The optional log collects a dock layout snapshot after each restored window.
                // ApplyLocations passes it through for layout tracing.
                log.AppendLine(string.Format("*** Restored element with path: {0} ***", targetLocation));
                log.AppendLine(_Controller.DockController.GetLayout()?.DebugSnapshot);
            }
        }
        return result.Window;
    }

    public TModel GetToolWindow<TEnum, TModel>(TEnum type, VisibilityMode mode, string instancePath = null) where TModel : class
    {
        ToolWindowPanel window = OpenToolWindow(type, mode, instancePath);
        if (window is TModel result)
            return result;
        if (window is ToolWindowAdapter adapter && adapter.Model is TModel model)
            return model;
        throw new Exception(string.Format("{0} is not a {1}", type, typeof(TModel)));
    }

    public object GetPortableDebugModel(PortableDebugToolWindowType type, VisibilityMode mode = VisibilityMode.Visible, string instancePath = null)
    {
        return GetToolWindow<PortableDebugToolWindowType, object>(type, mode, instancePath);
    }

    public object GetDebugModel(DebugToolWindowType type, VisibilityMode mode = VisibilityMode.Visible)
    {
        return GetToolWindow<DebugToolWindowType, object>(type, mode, null);
    }

    public object GetPortableCommonWindow(TerminalMenuCommand command)
    {
        switch (command)
        {
            case TerminalMenuCommand.Terminal:
                return GetToolWindow<PortableToolWindowType, GardaTec.Terminal.SmartTerminalToolWindow.ModelImpl>(PortableToolWindowType.Terminal, VisibilityMode.Visible, null);
            case TerminalMenuCommand.SerialPort:
                return GetToolWindow<PortableToolWindowType, GardaTec.Terminal.LowLevel.LowLevelTerminalToolControl.ModelImpl>(PortableToolWindowType.SerialPort, VisibilityMode.Visible, null);
            default:
                return null;
        }
    }

    public ToolWindowPanel OpenCommonToolWindow(CommonToolWindowType type, VisibilityMode mode = VisibilityMode.Visible)
    {
        return OpenToolWindow(type, mode, null);
    }

    /// <summary>
    /// Returns the location the kind was registered with, not a saved or current one, and null for
    /// an unregistered kind.
    /// </summary>
    public DockableObjectLocation GetToolWindowLocation(CommonToolWindowType type)
    {
        return GetData(type)?.Location;
    }

    public void ApplyLayoutFromSettings()
    {
        ApplyLayout(_Controller.core.Workspace.CurrentLayout);
    }

    /// <summary>
    /// The Debug perspective opens Watch, CallStack and Timeline with VisibilityMode.Default. Every
    /// other perspective opens the common set, adding QuickProperties only when the workspace has
    /// projects. The set is sorted by registered location with the same comparer ApplyLocations
    /// uses, so windows are placed in an order the dock can build.
    /// </summary>
    public void ApplyLayout(DockPerspective perspective)
    {
        if (perspective == DockPerspective.Debug)
        {
            OpenToolWindow(PortableDebugToolWindowType.Watch, VisibilityMode.Default, null);
            OpenToolWindow(PortableDebugToolWindowType.CallStack, VisibilityMode.Default, null);
            OpenToolWindow(PortableDebugToolWindowType.Timeline, VisibilityMode.Default, null);
            return;
        }

        List<CommonToolWindowType> types = new List<CommonToolWindowType> { CommonToolWindowType.Outline, CommonToolWindowType.Errors, CommonToolWindowType.Output, CommonToolWindowType.Files };
        if (_Controller.core.Workspace.HasProjects)
            types.Add(CommonToolWindowType.QuickProperties);

        foreach (CommonToolWindowType type in types.OrderBy(t => GetToolWindowLocation(t), Comparer<DockableObjectLocation>.Create(DockableObjectLocation.CompareLocationsForApplyingOrder)))
        {
            OpenToolWindow(type, VisibilityMode.Visible, null);
        }
    }

    /// <summary>
    /// Builds the tab for a saved key without docking it, creating the instance if needed. Returns
    /// null when the key does not resolve to a slot; an instance that is already alive makes
    /// GetOrCreateWindow throw.
    /// </summary>
    public IDockableTab GetToolWindowContent(ToolWindowKey key)
    {
        return FindSlot(key)?.GetOrCreateWindow(key.InstancePath).Window;
    }

    /// <summary>
    /// Resolves a saved key in two steps: Kind names the enum type and Type names the member. For
    /// example, Kind "CommonToolWindowType" with Type "Outline" finds that table and then the index
    /// parsed from "Outline". An invalid key, unknown kind or unknown member gives null.
    /// </summary>
    private ToolWindowSlot FindSlot(ToolWindowKey key)
    {
        if (!key.IsValid)
            return null;
        IToolWindowSlots slots = DataExtensions.GetOrDefault(_ToolWindowByEnumName, key.Kind);
        if (slots == null)
            return null;
        int index = slots.GetSlotIndex(key.Type);
        if (index < 0)
            return null;
        return slots.GetSlot(index);
    }

    /// <summary>
    /// Affects only instances created afterwards; instances that already exist keep the locations
    /// they were given.
    /// </summary>
    public void ClearSavedLocations()
    {
        _SavedLocations = null;
    }

    /// <summary>
    /// Runs RefreshSpot on every instance. RefreshSpot raises the instance's _RefreshDepth during
    /// the spot query, so a Closed event fired by that query does not dispose the window.
    /// </summary>
    public void CommitAllSlots()
    {
        foreach (ToolWindowSlot slot in GetAllSlots())
        {
            slot.RefreshInstances();
        }
    }

    /// <summary>
    /// Rebuilds a perspective from two lists. Saved records are copied first, and workspace records
    /// then replace them by key and are queued with default visibility true. Saved records left
    /// over are queued only when the slot's live window says to keep them. Closed records are
    /// skipped in both passes.
    /// </summary>
    public void ApplyLocations(DockPerspective perspective, ToolWindowLocationList savedLocations, ToolWindowLocationList workspaceLocations, StringBuilder log = null)
    {
        Dictionary<ToolWindowKey, ToolWindowLocationRecord> locations = new Dictionary<ToolWindowKey, ToolWindowLocationRecord>();
        if (savedLocations != null)
        {
            foreach (KeyValuePair<ToolWindowKey, ToolWindowLocationRecord> kvp in savedLocations.LocationDictionary)
            {
                locations[kvp.Key] = kvp.Value;
            }
        }

        List<PendingToolWindow> pending = new List<PendingToolWindow>();

        // Without workspace locations the default layout opens at once, before the queued windows
        // below are shown.
        if (workspaceLocations == null)
        {
            ApplyLayoutFromSettings();
        }
        else
        {
            foreach (ToolWindowLocationRecord record in workspaceLocations.LocationDictionary.Values)
            {
                // The skip comes before the Remove, so a workspace record marked Closed leaves the
                // saved record of the same key in the map for the second pass.
                if (record.State == SimpleToolWindowState.Closed)
                    continue;
                locations.Remove(record.Key);
                ToolWindowSlot slot = FindSlot(record.Key);
                if (slot != null && slot.ShouldKeepVisible(perspective, record.Key.InstancePath, true))
                {
                    VisibilityMode mode = record.State == SimpleToolWindowState.ActiveTab ? VisibilityMode.Visible : VisibilityMode.Default;
                    pending.Add(new PendingToolWindow(slot, record.Key.InstancePath, mode, record.Locations.GetForPerspective(perspective)));
                }
            }
        }

        // Example: saved Watch and Memory, with workspace Watch as ActiveTab and Memory Closed.
        // Watch is queued from the workspace as Visible. Memory's workspace record is skipped, so
        // its saved record reaches this loop and is queued only if a live Memory window says to
        // keep it.
        foreach (ToolWindowLocationRecord record in locations.Values)
        {
            if (record.State == SimpleToolWindowState.Closed)
                continue;
            ToolWindowSlot slot = FindSlot(record.Key);
            if (slot == null)
                continue;
            // The default passed to ShouldKeepVisible is null without workspace locations and
            // false with them. Since null reads as false when no window answers, a leftover saved
            // record is shown only when a live window asks for it.
            bool? defaultVisibility = null;
            if (workspaceLocations != null)
                defaultVisibility = false;
            if (slot.ShouldKeepVisible(perspective, record.Key.InstancePath, defaultVisibility))
            {
                VisibilityMode mode = record.State == SimpleToolWindowState.ActiveTab ? VisibilityMode.Visible : VisibilityMode.Default;
                pending.Add(new PendingToolWindow(slot, record.Key.InstancePath, mode, record.Locations.GetForPerspective(perspective)));
            }
        }

        if (log != null)
        {
            log.AppendLine(string.Format("Building {0}...", perspective));
            foreach (PendingToolWindow window in pending)
            {
                log.AppendLine(string.Format("{0} => {1}", window.Slot, window.Location));
            }
            log.AppendLine("=========ORDERED============");
            foreach (PendingToolWindow window in pending.OrderBy(w => w.Location, Comparer<DockableObjectLocation>.Create(DockableObjectLocation.CompareLocationsForApplyingOrder)))
            {
                log.AppendLine(string.Format("{0} => {1}", window.Slot, window.Location));
            }
            log.AppendLine("=====================");
        }

        // Windows are shown in comparer order, not record order. CompleteLayout runs once after
        // all of them are placed.
        foreach (PendingToolWindow window in pending.OrderBy(w => w.Location, Comparer<DockableObjectLocation>.Create(DockableObjectLocation.CompareLocationsForApplyingOrder)))
        {
            ShowToolWindow(window.Slot, window.ActivationMode, window.InstancePath, window.Location, log);
        }
        _Controller.DockController.CompleteLayout();
    }

    /// <summary>
    /// Disposes every table, which disposes every slot and instance window, before the base host.
    /// </summary>
    public override void Dispose()
    {
        foreach (KeyValuePair<Type, IToolWindowSlots> item in _ToolWindowsByEnumType)
        {
            item.Value.Dispose();
        }
        base.Dispose();
    }

    /// <summary>
    /// Puts the tool windows back where the default layout of the current perspective has them:
    /// the saved locations are forgotten and the default windows are opened.
    /// </summary>
    public void ResetWindowLayout()
    {
        ClearSavedLocations();
        ApplyLayoutFromSettings();
    }

    /// <summary>
    /// Moves the main window onto the screen when it lies outside every screen (for example after
    /// a monitor was removed), and shrinks it to the work area when it is larger.
    /// </summary>
    public void EnsureWindowOnScreen()
    {
        System.Windows.Window window = _Controller.DockController.OwnerWindow;
        if (window == null)
            return;
        // The virtual screen spans all monitors, while SystemParameters.WorkArea is the primary
        // monitor's work area. The overlap test uses the size after clamping, and a window that is
        // even partly on some monitor is left where it is.
        System.Windows.Rect screen = new System.Windows.Rect(System.Windows.SystemParameters.VirtualScreenLeft, System.Windows.SystemParameters.VirtualScreenTop, System.Windows.SystemParameters.VirtualScreenWidth, System.Windows.SystemParameters.VirtualScreenHeight);
        System.Windows.Rect workArea = System.Windows.SystemParameters.WorkArea;
        if (window.Width > workArea.Width)
            window.Width = workArea.Width;
        if (window.Height > workArea.Height)
            window.Height = workArea.Height;
        if (!screen.IntersectsWith(new System.Windows.Rect(window.Left, window.Top, window.Width, window.Height)))
        {
            window.Left = workArea.Left;
            window.Top = workArea.Top;
        }
    }

    /// <summary>
    /// Brings the slots up to date with the windows the dock still shows, so that a layout built
    /// next starts from the windows that are open now.
    /// </summary>
    public void PreselectWindowsForNewLayout()
    {
        CommitAllSlots();
    }

    /// <summary>
    /// At start, with no workspace open, opens the workspace used last (the most recent one in the
    /// list of recent workspaces that still exists).
    /// </summary>
    public void AutoOpenLastProject()
    {
        ProjectWorkspace workspace = _Controller.core.Workspace;
        // A workspace that is already open wins, so nothing is reopened.
        if (workspace.WorkspacePath != null)
            return;
        // A null recent list gives null through the ?. operator, and the method returns. Otherwise
        // the newest entry by LastLoadTime whose path still exists as a file or directory is
        // picked.
        var last = workspace.GetRecentWorkspaces()?.OrderByDescending(w => w.LastLoadTime).FirstOrDefault(w => File.Exists(w.Path) || Directory.Exists(w.Path));
        if (last == null)
            return;
        // As the Open Workspace command calls them: a folder through OpenWorkspaceFile, a file through OpenWorkspaceFolder.
        if (File.Exists(last.Path))
            workspace.OpenWorkspaceFolder(last.Path, false);
        else
            workspace.OpenWorkspaceFile(last.Path, false);
    }

    /// <summary>
    /// Each port name maps to its own instance path, so opening a port already shown brings that
    /// window forward instead of creating a second one.
    /// </summary>
    public void OpenSerialPort(string portName)
    {
        GetToolWindow<PortableToolWindowType, GardaTec.Terminal.LowLevel.LowLevelTerminalToolControl.ModelImpl>(PortableToolWindowType.SerialPort, VisibilityMode.Visible, EndpointUtilities.GetSerialPortInstancePath(portName));
    }

    /// <summary>
    /// Each create method builds a model over a new child node of _AuxiliaryWindows and passes the
    /// request's Ide. The memory window is the only one that receives the group itself.
    /// </summary>
    private IToolWindow2 CreateSearchResultsWindow(PortableToolWindowRequest request)
    {
        return new SearchResultsToolWindow.ModelImpl(request.Ide, _AuxiliaryWindows.AddChild(null, null));
    }

    private IToolWindow2 CreateSymbolResultsWindow(PortableToolWindowRequest request)
    {
        return new SymbolResultsToolWindow.ModelImpl(request.Ide, _AuxiliaryWindows.AddChild(null, null), _Controller.core.SymbolIndex);
    }

    /// <summary>
    /// The graph model gets OpenGraphWindow, so it can open further Graphs instances by path.
    /// </summary>
    private IToolWindow2 CreateGraphWindow(PortableToolWindowRequest request)
    {
        return new GraphToolWindow.ModelImpl(request.Ide, _AuxiliaryWindows.AddChild(null, null), request.InstancePath, _Controller.core.Debugger.Sessions.Records, OpenGraphWindow);
    }

    private IToolWindow2 CreateCallStackWindow(PortableToolWindowRequest request)
    {
        return new StackToolWindow.ModelImpl(request.Ide, _AuxiliaryWindows.AddChild(null, null), _Controller.core.Debugger.StackProvider, _Controller.core.Workspace);
    }

    private IToolWindow2 CreateThreadsWindow(PortableToolWindowRequest request)
    {
        return new ThreadsToolWindow.ModelImpl(request.Ide, _AuxiliaryWindows.AddChild(null, null));
    }

    private IToolWindow2 CreateMemoryWindow(PortableToolWindowRequest request)
    {
        return new MemoryToolWindow.ModelImpl(request.Ide, _AuxiliaryWindows, _Controller.CreateWatchSettings());
    }

    /// <summary>
    /// The Timeline, Tracepoints and RecordedStepComments models all share the controller's
    /// traceTimeline.
    /// </summary>
    private IToolWindow2 CreateTimelineWindow(PortableToolWindowRequest request)
    {
        return new GardaTec.Debugging.Tracing.ToolWindows.DebugTimelineToolWindow.ModelImpl(request.Ide, _AuxiliaryWindows.AddChild(null, null), _Controller.traceTimeline);
    }

    private IToolWindow2 CreateTracepointsWindow(PortableToolWindowRequest request)
    {
        return new GardaTec.Debugging.Tracing.ToolWindows.TracepointListToolControl.ModelImpl(request.Ide, _AuxiliaryWindows.AddChild(null, null), _Controller.core.Workspace.StateTracker, _Controller.core.Debugger, _Controller.traceTimeline);
    }

    private IToolWindow2 CreateRecordedStepCommentsWindow(PortableToolWindowRequest request)
    {
        return new GardaTec.Debugging.Tracing.ToolWindows.RecordedStepCommentsToolWindow.ModelImpl(request.Ide, _AuxiliaryWindows.AddChild(null, null), _Controller.traceTimeline);
    }

    /// <summary>
    /// Each publish opens the Symbols window if needed, makes it visible and hands it the group.
    /// The call goes through the controller's toolWindows manager and throws if that window's model
    /// is not a GlobalSymbolsToolWindow.ModelImpl.
    /// </summary>
    private void OnSymbolResultsPublished(SymbolIndexService sender, SymbolGroup group)
    {
        _Controller.toolWindows.GetToolWindow<CommonToolWindowType, GlobalSymbolsToolWindow.ModelImpl>(CommonToolWindowType.Symbols, VisibilityMode.Visible, null).AttachedNamedSymbolSet = group;
    }

    /// <summary>
    /// A default value has a null Window, which ShowToolWindow treats as nothing to dock.
    /// </summary>
    private struct ToolWindowResult
    {
        public ToolWindowPanel Window;
        public DockableObjectLocation Location;

        public ToolWindowResult(ToolWindowPanel window, DockableObjectLocation location)
        {
            Window = window;
            Location = location;
        }
    }

    /// <summary>
    /// One registered window kind. It keeps the registered default location, the panel factory and
    /// the instances distinguished by instance id.
    /// </summary>
    private class ToolWindowSlot : IDisposable
    {
        public readonly DockableObjectLocation Location;
        private readonly ToolWindowKey.WithoutInstancePath _Key;
        private readonly Func<ToolWindowDescriptor, ToolWindowPanel> _Factory;
        private readonly ToolWindowManager _Manager;
        private List<ToolWindowInstance> _Instances;

        /// <summary>
        /// Runs when an instance is renamed to an id that other instances already use. Dead holders
        /// of that id are disposed and removed. A live holder is brought forward and the rename is
        /// refused with an exception thrown before InstanceId changes.
        /// </summary>
        private void ReleaseDuplicates(ToolWindowInstance renamedInstance, string newInstanceId)
        {
            foreach (ToolWindowInstance instance in DataExtensions.ArrayWhere(_Instances, i => i != renamedInstance && i.InstanceId == newInstanceId))
            {
                if (!instance.IsAlive)
                {
                    instance.Dispose();
                    _Instances.Remove(instance);
                }
                else
                {
                    instance.ActivateSpot();
                    throw new DuplicateToolWindowException(newInstanceId);
                }
            }
        }

        /// <summary>
        /// Matches ids by string equality, so null finds the default instance. When create is true
        /// and nothing matches, the new instance is seeded with the saved locations for this key
        /// and id.
        /// </summary>
        private ToolWindowInstance FindInstance(string instanceId, bool create)
        {
            ToolWindowInstance instance = _Instances.FirstOrDefault(i => i.InstanceId == instanceId);
            if (instance == null & create)
            {
                ToolWindowLocationRecord.LocationCollection savedLocations = _Manager._SavedLocations == null
                    ? default(ToolWindowLocationRecord.LocationCollection)
                    : DataExtensions.GetOrDefault(_Manager._SavedLocations, _Key.WithInstanceID(instanceId)).Locations;
                instance = new ToolWindowInstance(instanceId, savedLocations, _Manager._Controller.core.Workspace, this);
                _Instances.Add(instance);
            }
            return instance;
        }

        /// <summary>
        /// Every slot starts with one instance for the key's own instance path, seeded from the
        /// saved locations when any were loaded.
        /// </summary>
        public ToolWindowSlot(ToolWindowKey key, ToolWindowManager manager, DockableObjectLocation location, Func<ToolWindowDescriptor, ToolWindowPanel> factory)
        {
            _Instances = new List<ToolWindowInstance>();
            Location = location;
            _Key = key.StripInstancePath();
            _Factory = factory;
            _Manager = manager;
            ToolWindowLocationRecord.LocationCollection savedLocations = manager._SavedLocations == null
                ? default(ToolWindowLocationRecord.LocationCollection)
                : DataExtensions.GetOrDefault(manager._SavedLocations, key).Locations;
            _Instances.Add(new ToolWindowInstance(key.InstancePath, savedLocations, manager._Controller.core.Workspace, this));
        }

        /// <summary>
        /// Emits a record for every instance, including never-opened or closed ones, which ToRecord
        /// marks Closed.
        /// </summary>
        public ToolWindowLocationRecord[] ExportLocationRecords()
        {
            List<ToolWindowLocationRecord> records = new List<ToolWindowLocationRecord>();
            foreach (ToolWindowInstance instance in _Instances)
            {
                records.Add(instance.ToRecord(_Key));
            }
            return records.ToArray();
        }

        /// <summary>
        /// Refuses an instance whose window is already visible. Otherwise Activate reuses the
        /// instance's existing hidden window or calls the factory once.
        /// </summary>
        public ToolWindowResult GetOrCreateWindow(string instancePath)
        {
            ToolWindowInstance instance = FindInstance(instancePath, true);
            if (instance.IsAlive)
                throw new DuplicateToolWindowException2(_Key);
            ToolWindowDescriptor descriptor = new ToolWindowDescriptor(_Manager._Controller, Location, _Key.WithInstanceID(instancePath), instancePath);
            return instance.Activate(descriptor, _Factory, Location);
        }

        /// <summary>
        /// Never creates an instance; an unknown id returns null.
        /// </summary>
        public ToolWindowPanel TryGetExistingWindow(string instancePath, VisibilityMode mode)
        {
            return FindInstance(instancePath, false)?.GetWindowIfVisible(mode);
        }

        public ToolWindowPanel[] GetAllWindows()
        {
            return DataExtensions.WhereNotNullArray<ToolWindowPanel>(_Instances.Select(i => i.GetWindowIfVisible(VisibilityMode.Default)));
        }

        public void RefreshInstances()
        {
            foreach (ToolWindowInstance instance in _Instances)
            {
                instance.RefreshSpot();
            }
        }

        /// <summary>
        /// When no instance or no window answers, the default applies, with null read as false. For
        /// example, defaultValue true with no window gives true, and defaultValue null gives false.
        /// </summary>
        public bool ShouldKeepVisible(DockPerspective perspective, string instancePath, bool? defaultValue)
        {
            bool? keep = FindInstance(instancePath, false)?.ShouldKeepForPerspective2(perspective, defaultValue);
            if (!keep.HasValue)
                return defaultValue.GetValueOrDefault();
            return keep.GetValueOrDefault();
        }

        public void Dispose()
        {
            foreach (ToolWindowInstance instance in _Instances)
            {
                instance?.Dispose();
            }
            _Instances.Clear();
        }

        /// <summary>
        /// One window slot for one instance id. It holds the panel, the per-perspective location
        /// collection and a guard counter for refreshes.
        /// </summary>
        private class ToolWindowInstance : IDisposable
        {
            private ToolWindowPanel _Window;
            private ToolWindowLocationRecord.LocationCollection _Locations;
            private readonly ProjectWorkspace _Workspace;
            private readonly ToolWindowSlot _Owner;
            /// <summary>
            /// Non-zero only while RefreshSpot runs; OnClosed checks it before disposing.
            /// </summary>
            private int _RefreshDepth;

            public string InstanceId { get; private set; }

            public override string ToString()
            {
                return (InstanceId ?? "(default)") + ": " + (IsAlive ? "Alive" : "Dead");
            }

            public ToolWindowInstance(string instanceId, ToolWindowLocationRecord.LocationCollection locations, ProjectWorkspace workspace, ToolWindowSlot owner)
            {
                InstanceId = instanceId;
                _Locations = locations;
                _Workspace = workspace;
                _Owner = owner;
            }

            /// <summary>
            /// False when no window has been created or it was disposed.
            /// </summary>
            public bool IsAlive => _Window?.IsVisible2 ?? false;

            /// <summary>
            /// Takes the current spot location for the workspace's current layout and puts it into
            /// the collection through ReplaceLocationIfExists. The state is taken from the window,
            /// or Closed when there is none.
            /// </summary>
            internal ToolWindowLocationRecord ToRecord(ToolWindowKey.WithoutInstancePath key)
            {
                ToolWindowLocationRecord.LocationCollection locations = _Locations;
                locations.ReplaceLocationIfExists(_Workspace.CurrentLayout, _Window?.Spot?.GetLocation(false));
                return new ToolWindowLocationRecord
                {
                    Locations = locations,
                    Key = key.WithInstanceID(InstanceId),
                    State = _Window?.GetSimpleState() ?? SimpleToolWindowState.Closed
                };
            }

            /// <summary>
            /// Reuses the existing window or creates one, and returns null when the factory gives
            /// null. The location is the one saved for the current perspective, falling back to the
            /// slot default.
            /// </summary>
            internal ToolWindowResult Activate(ToolWindowDescriptor descriptor, Func<ToolWindowDescriptor, ToolWindowPanel> factory, DockableObjectLocation defaultLocation)
            {
                if (_Window == null)
                    _Window = factory(descriptor);
                if (_Window == null)
                    return default(ToolWindowResult);

                _Window.Closed += OnClosed;
                _Window.InstancePathChanged += OnInstancePathChanged;
                return new ToolWindowResult(_Window, _Locations.GetForPerspective(_Workspace.CurrentLayout) ?? defaultLocation);
            }

            /// <summary>
            /// If ReleaseDuplicates throws, the exception leaves here before InstanceId is
            /// reassigned, so the instance keeps its old id.
            /// </summary>
            private void OnInstancePathChanged(ToolWindowPanel sender, ToolWindowEventArgs e)
            {
                _Owner.ReleaseDuplicates(this, e.ToolWindowId);
                InstanceId = e.ToolWindowId;
            }

            /// <summary>
            /// The sender check ignores Closed events from any panel other than the current one.
            /// The location is recorded at close time so a later ToRecord can still report it.
            /// </summary>
            private void OnClosed(ToolWindowPanel sender, EventArgs e)
            {
                if (_Window != sender)
                    return;
                _Locations.ReplaceLocationIfExists(_Workspace.CurrentLayout, _Window.Spot?.GetLocation(false));
                // Disposal is skipped while RefreshSpot is running and for windows whose
                // DisposeOnClose is false.
                if (_RefreshDepth == 0 && _Window.DisposeOnClose)
                    DisposeHelper.Dispose(ref _Window);
            }

            /// <summary>
            /// In Default mode, a window that already has a spot is returned untouched. Otherwise
            /// the spot is asked to show in the given mode, and null is returned when there is no
            /// window, no spot, or TryShow fails.
            /// </summary>
            public ToolWindowPanel GetWindowIfVisible(VisibilityMode mode)
            {
                if (mode == VisibilityMode.Default && _Window?.Spot != null)
                    return _Window;
                if (!(_Window?.Spot?.TryShow(mode) ?? false))
                    return null;
                return _Window;
            }

            internal void RefreshSpot()
            {
                if (_Window?.Spot == null)
                    return;
                try
                {
                    _RefreshDepth++;
                    _Window?.Spot?.IsVisible();
                }
                finally
                {
                    _RefreshDepth--;
                }
            }

            /// <summary>
            /// Null when there is no window, which lets ToolWindowSlot.ShouldKeepVisible apply its
            /// default.
            /// </summary>
            internal bool? ShouldKeepForPerspective2(DockPerspective perspective, bool? defaultValue)
            {
                return _Window?.ShouldKeepForPerspective(perspective, defaultValue);
            }

            public void Dispose()
            {
                if (_Window == null)
                    return;
                _Window.InstancePathChanged -= OnInstancePathChanged;
                DisposeHelper.Dispose(ref _Window);
            }

            /// <summary>
            /// Used by ReleaseDuplicates to bring a live duplicate forward before the rename is
            /// refused.
            /// </summary>
            public void ActivateSpot()
            {
                _Window?.Spot?.TryShow(VisibilityMode.Visible);
            }
        }
    }

    /// <summary>
    /// Slots of one enum type, indexed by each member's integer value.
    /// </summary>
    private class ToolWindowSlotTable<T> : IToolWindowSlots, IDisposable where T : struct, Enum
    {
        private ToolWindowManager _Manager;
        private CompactArray<ToolWindowSlot> _Slots = new CompactArray<ToolWindowSlot>(1024, 4, 3);

        public ToolWindowSlotTable(ToolWindowManager manager)
        {
            _Manager = manager;
        }

        /// <summary>
        /// ProvideSlot returns the cell by reference and the assignment overwrites it, so a
        /// repeated id replaces the earlier slot.
        /// </summary>
        public void SetSlot(object id, DockableObjectLocation location, Func<ToolWindowDescriptor, ToolWindowPanel> factory)
        {
            _Slots.ProvideSlot(Convert.ToInt32(id)) = new ToolWindowSlot(new ToolWindowKey(id), _Manager, location, factory);
        }

        public ToolWindowSlot GetSlot(int index)
        {
            return _Slots.TryGet(index);
        }

        public IEnumerable<ToolWindowSlot> GetSlotEntries()
        {
            return DataExtensions.WhereNotNull<ToolWindowSlot>(_Slots);
        }

        /// <summary>
        /// Maps a member name back to its index; -1 when the name is not a member of T, which
        /// FindSlot treats as not found.
        /// </summary>
        public int GetSlotIndex(string name)
        {
            T? value = EnumParser<T>.TryParse(name);
            if (value.HasValue)
                return Convert.ToInt32(value.GetValueOrDefault());
            return -1;
        }

        public void Dispose()
        {
            foreach (ToolWindowSlot slot in _Slots)
            {
                slot?.Dispose();
            }
        }
    }

    /// <summary>
    /// Presents an IToolWindow2 model as a dock panel. It forwards title changes, activation and
    /// close requests, and instance id changes from the model to the panel.
    /// </summary>
    internal class ToolWindowAdapter : ToolWindowPanel
    {
        public readonly IToolWindow2 Model;

        public ToolWindowAdapter(ToolWindowDescriptor descriptor, IToolWindow2 model)
            : base(descriptor, model.SystematicNode.AddChild("Adapter", null), model.Control, model.Name, model.Icon as Enum)
        {
            Model = model;
            model.TitleChanged += OnTitleChanged;
            model.RequestActivation += OnRequestActivation;
            model.RequestClose += OnRequestClose;
            if (model is IInstanceIdentity identity)
                identity.InstanceIDChanged += OnInstanceIdChanged;
        }

        private void OnTitleChanged(object sender, EventArgs e)
        {
            TabText = Model.Name;
        }

        private void OnRequestActivation(object sender, EventArgs e)
        {
            Spot?.TryShow(VisibilityMode.Visible);
        }

        /// <summary>
        /// Handles a close request with the same spot query that RefreshSpot uses.
        /// </summary>
        private void OnRequestClose(object sender, EventArgs e)
        {
            Spot?.IsVisible();
        }

        private void OnInstanceIdChanged(IToolWindow2 sender, ToolWindowEventArgs e)
        {
            // Changing the panel's instance path raises InstancePathChanged, which the owning
            // ToolWindowInstance uses to rename itself.
            SetInstancePath(e.ToolWindowId);
        }

        /// <summary>
        /// The model decides when it implements IToolWindowContent; otherwise the base panel's rule
        /// applies.
        /// </summary>
        public override bool DisposeOnClose => (Model as IToolWindowContent)?.DisposeOnClose ?? base.DisposeOnClose;

        public override void OnDockAction(DockPosition position)
        {
            // The base handling runs first, then the model is told the kind of dock action.
            base.OnDockAction(position);
            Model.OnFocusStateChanged(DockActionExtensions.ToDockActionKind(position));
        }

        public override bool ShouldKeepForPerspective(DockPerspective perspective, bool? defaultValue)
        {
            // Models that do not implement IToolWindowContent fall back to the default, with null
            // read as false.
            return (Model as IToolWindowContent)?.ShouldKeepForPerspective(perspective, defaultValue) ?? defaultValue.GetValueOrDefault();
        }

        public override void Dispose()
        {
            // Handlers are removed before the model is disposed, so events raised during its
            // disposal no longer reach this panel.
            Model.TitleChanged -= OnTitleChanged;
            Model.RequestActivation -= OnRequestActivation;
            Model.RequestClose -= OnRequestClose;
            if (Model is IInstanceIdentity identity)
                identity.InstanceIDChanged -= OnInstanceIdChanged;
            Model.Dispose();
            base.Dispose();
        }
    }

    /// <summary>
    /// Command handlers for the common and diagnostic windows; each one delegates to the manager.
    /// </summary>
    [CommandGroup("ToolWindows.Common", CommandPrefix = "_View")]
    public class CommandTargetImpl : ISystematicCommandTargetWithNewCommands, ISystematicCommandTarget
    {
        private readonly ToolWindowManager _Manager;

        public CommandTargetImpl(ToolWindowManager manager)
        {
            _Manager = manager;
        }

        public void ShowCommonToolWindow(CommandContext2 context, CommonToolWindowType type)
        {
            // The Symbols window gets an extra notification when it is opened through this command
            // rather than by a symbol publish.
            if (_Manager.OpenCommonToolWindow(type, VisibilityMode.Visible) is GlobalSymbolsToolWindow.ModelImpl model)
            {
                model.OnShownViaCommand();
            }
        }

        public object ShowCommonPortableToolWindow(CommandContext2 context, TerminalMenuCommand command)
        {
            return _Manager.GetPortableCommonWindow(command);
        }

        public void ShowDiagnosticToolWindow(CommandContext2 context, DiagnosticToolWindowType type)
        {
            _Manager.OpenToolWindow(type, VisibilityMode.Visible, null);
        }
    }

    [CommandGroup("ToolWindows.Debug", CommandPrefix = "_Debug/_Windows")]
    public class DebugCommandTargetImpl : ISystematicCommandTargetWithNewCommands, ISystematicCommandTarget
    {
        private readonly ToolWindowManager _Manager;

        public DebugCommandTargetImpl(ToolWindowManager manager)
        {
            _Manager = manager;
        }

        /// <summary>
        /// The attribute ties this command to the DebuggerAttached condition mask.
        /// </summary>
        [VisibleCommand(null, GlobalConditionMask = CommandConditionMask.DebuggerAttached)]
        public ToolWindowPanel ShowPortableDebugToolWindow(CommandContext2 context, PortableDebugToolWindowType type)
        {
            return _Manager.OpenToolWindow(type, VisibilityMode.Visible, null);
        }

        [VisibleCommand("_Live Watch", GlobalConditionMask = CommandVisibilityFlags.Debugging)]
        public ToolWindowPanel ShowLiveWatchWindow(CommandContext2 context)
        {
            // Live Watch is a separate Watch instance with a fixed instance path, so it can be
            // open next to the default Watch window.
            return _Manager.OpenToolWindow(PortableDebugToolWindowType.Watch, VisibilityMode.Visible, "preset:Live Watch");
        }

        public void ShowDebugToolWindow(CommandContext2 context, DebugToolWindowType type)
        {
            _Manager.OpenToolWindow(type, VisibilityMode.Visible, null);
        }
    }

    /// <summary>
    /// One window queued by ApplyLocations. The queue is sorted by Location before showing, and a
    /// null Location falls back to the instance's own location in ShowToolWindow.
    /// </summary>
    private record struct PendingToolWindow(ToolWindowSlot Slot, string InstancePath, VisibilityMode ActivationMode, DockableObjectLocation Location);

    /// <summary>
    /// Non-generic view of ToolWindowSlotTable&lt;T&gt;, so tables for different enum types can
    /// share one dictionary. SetSlot takes the enum value boxed.
    /// </summary>
    private interface IToolWindowSlots : IDisposable
    {
        void SetSlot(object id, DockableObjectLocation location, Func<ToolWindowDescriptor, ToolWindowPanel> factory);
        ToolWindowSlot GetSlot(int index);
        IEnumerable<ToolWindowSlot> GetSlotEntries();
        int GetSlotIndex(string name);
    }
}
