/*
 * Hosts a debugger watch panel: the control forwards user actions to its nested ModelImpl, which
 * owns an OutputCollectionManager holding the expression tree and ties it to either a named preset
 * sheet or a fixed expression source. Preset names are encoded in the window instance ID as
 * "preset:" plus the name and decoded again in the constructor. Loading a preset is deferred while
 * the panel is hidden and replayed when it becomes visible. Changing the selected preset first
 * exports the current tree and column options into the old sheet, then attaches the new one. Live
 * mode switches the collection to the first live memory stream found on the debugger's threads.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using SkiaSharp;
using Dravidor;
using GardaTec.Debugging.Watch;
using DravidorDevTools.Debugging;
using System;
using System.Collections.Concurrent;
using System.Linq;
using Dravidor.Core;
using Dravidor.Core.Text;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Controls.ComboBoxes;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.SmartTextEditors;

namespace GardaTec.Debugging.ToolWindows;

public partial class WatchToolWindow : UserControl
{
	/// <summary>
	/// Creates the view for an already-built model; the model constructs this control itself, so
	/// Model is available before InitializeComponent and to the context menu callback.
	/// </summary>
	public WatchToolWindow(ModelImpl model)
	{
		Model = model;
		InitializeComponent();
		ContextMenuBuilder.Attach(treeBox, menu => Model.RebuildContextMenu(menu));
		// Registered as a resource so markup can look it up by this key; it reads the model's
		// preferences and live mode on every call.
		Resources["ExpressionCompletionProvider"] = new ExpressionCompletionProvider(model);
	}

	public ModelImpl Model { get; }

	/// <summary>
	/// Deletes the multi-selection if it contains any top-level, non-placeholder nodes; otherwise
	/// falls back to the single node bound to the label that raised the request. The event is
	/// marked handled only when something was passed for deletion, so nested or placeholder nodes
	/// leave it unhandled.
	/// </summary>
	private void EditableLabel_DeleteRequested(object sender, EditableLabel.DeleteRequestedEventArgs e)
	{
		try
		{
			DebugExpressionNode[] nodesToDelete = null;
			var allSelected = Model.Tree.SelectedNodes;
			var selectedNodes = allSelected == null ? null : DataExtensions.ArrayWhere(allSelected, n => n.IsTopLevel() && !n.IsPlaceholder());
			if (selectedNodes != null && selectedNodes.Length != 0)
				nodesToDelete = selectedNodes;
			else if (sender is StyledElement element && element.DataContext is DebugExpressionNode node && node.IsTopLevel() && !node.IsPlaceholder())
				nodesToDelete = new[] { node };

			if (nodesToDelete != null)
			{
				Model.DeleteNodes(nodesToDelete);
				e.Handled = true;
			}
		}
		catch (Exception ex)
		{
			GUIService.ReportException(this, ex);
		}
	}

	/// <summary>
	/// Each layout pass reports which tree rows are on screen; only DebugExpressionNode items are
	/// passed on, so the model can limit work to visible nodes.
	/// </summary>
	private void HyperTreeGridBox_LayoutPassCompleted(object sender, HyperListBox.LayoutPassCompletedEventArgs e)
	{
		Model.OnNodesPresented(e.PresentedItems.OfType<DebugExpressionNode>().ToArray());
	}

	/// <summary>
	/// This and the other click handlers catch every exception and show it through GUIService
	/// instead of letting it escape the UI event.
	/// </summary>
	private void CreateNewPreset_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			Model.CreateNewPreset(false);
		}
		catch (Exception ex)
		{
			GUIService.ReportException(this, ex);
		}
	}

	private void RenamePreset_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			Model.RenamePreset();
		}
		catch (Exception ex)
		{
			GUIService.ReportException(this, ex);
		}
	}

	private void DeletePreset_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			// The preset to act on comes from the DataContext of the clicked element, so these
			// handlers do nothing when it is not a WatchSheetMapping.
			if ((sender as StyledElement)?.DataContext is WatchSheetMapping mapping)
				Model.DeleteSheet(mapping);
		}
		catch (Exception ex)
		{
			GUIService.ReportException(this, ex);
		}
	}

	private void OpenPresetExternally_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			if ((sender as StyledElement)?.DataContext is WatchSheetMapping mapping)
				Model.OpenSheetExternally(mapping);
		}
		catch (Exception ex)
		{
			GUIService.ReportException(this, ex);
		}
	}

	private void WatchValueCell_ShowDetailRequested(WatchValueCell sender, ShowDetailRequestedEventArgs args)
	{
		// The popup is not stored here; it is anchored to the cell and hosted over the grid.
		new WatchValueDetailPopup(sender, args.Target, new GridPopupHost(grid), Model.PopupContext);
	}

	private void RefreshItem_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			if (sender is Button button && button.DataContext is DebugExpressionNode node)
				node.Refresh();
		}
		catch (Exception ex)
		{
			GUIService.ReportException(this, ex);
		}
	}

	private void CreateNewLivePreset_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			Model.CreateNewPreset(true);
		}
		catch (Exception ex)
		{
			GUIService.ReportException(this, ex);
		}
	}

	private void HyperTreeGridBox_MouseDoubleClick(object sender, TappedEventArgs e)
	{
		try
		{
			// A null selection is accepted; GoToDefinition returns early for it.
			Model.GoToDefinition(Model.Tree.SelectedNode);
		}
		catch (Exception ex)
		{
			GUIService.ReportException(this, ex);
		}
	}

	private void BasicFilterBox_EnterPressed(object sender, EventArgs e)
	{
		try
		{
			Model.ExpandDeepMatches();
		}
		catch (Exception ex)
		{
			GUIService.ReportException(this, ex);
		}
	}

	private void GlobalCommand_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			((sender as StyledElement)?.DataContext as GlobalCommand)?.Execute();
		}
		catch (Exception ex)
		{
			GUIService.ReportException(this, ex);
		}
	}

	/// <summary>
	/// View model behind one watch window, either bound to a preset sheet chosen through
	/// PresetManager or, when constructed with a fixed source, showing that source's expressions
	/// with preset switching and deletion disabled.
	/// </summary>
	public class ModelImpl :
		PortableDebugToolWindow, IWatchWindow, IDebugToolWindow, IExpressionCompletionProvider, IDisposable, IWatchSheetModel
	{
		WatchToolWindow _Control;
		internal readonly DebugSessionHandle _Debugger;
		private readonly GUIService _GUIService;
		private OutputCollectionManager _Collection;
		private readonly IDebugToolWindowHost _Host;
		private readonly Action<string> _RequestAnotherWindow;
		public readonly QuickWatchContext PopupContext;
		private readonly ManagedExpressionSourceContainer _FixedSourceContainer;
		private IManagedExpressionSource FixedSource => _FixedSourceContainer?.Source;
		public readonly EditableManagedPreferences<DebuggerExpressionPreferences> Preferences;
		private readonly EditableManagedPreferences<DebuggerExpressionSettings> _Settings;
		private string _SelectedPresetName;
		public OptionalColumnStates ColumnStates { get; }
		/// <summary>
		/// Mirrors the three optional column toggles into the OptionalColumns flags of the
		/// collection; each setter updates its own flag immediately and does nothing when the value
		/// is unchanged.
		/// </summary>
		public class OptionalColumnStates : NotifyPropertyChangedImpl
		{
			private readonly OutputCollectionManager _Collection;
			public OptionalColumnStates(OutputCollectionManager collection)
			{
				_Collection = collection;
			}

			/// <summary>
			/// Writes all three flags at once from the current toggles; with the initial all-false
			/// state it clears Type, Address and Size.
			/// </summary>
			public void UpdateCollection()
			{
				if(ShowTypeColumn)
					_Collection.OptionalColumns |= OptionalColumnFlags.Type;
				else
					_Collection.OptionalColumns &= ~OptionalColumnFlags.Type;

				if (ShowAddressColumn)
					_Collection.OptionalColumns |= OptionalColumnFlags.Address;
				else
					_Collection.OptionalColumns &= ~OptionalColumnFlags.Address;

				if (ShowSizeColumn)
					_Collection.OptionalColumns |= OptionalColumnFlags.Size;
				else
					_Collection.OptionalColumns &= ~OptionalColumnFlags.Size;
			}

			private bool _ShowTypeColumn;
			public bool ShowTypeColumn
			{
				get => _ShowTypeColumn;
				set
				{
					if (_ShowTypeColumn == value)
						return;
					_ShowTypeColumn = value;
					OnPropertyChanged(nameof(ShowTypeColumn));
					if(value)
						_Collection.OptionalColumns |= OptionalColumnFlags.Type;
					else
						_Collection.OptionalColumns &= ~OptionalColumnFlags.Type;
				}
			}
			private bool _ShowAddressColumn;
			public bool ShowAddressColumn
			{
				get => _ShowAddressColumn;
				set
				{
					if (_ShowAddressColumn == value)
						return;
					_ShowAddressColumn = value;
					OnPropertyChanged(nameof(ShowAddressColumn));
					if (value)
						_Collection.OptionalColumns |= OptionalColumnFlags.Address;
					else
						_Collection.OptionalColumns &= ~OptionalColumnFlags.Address;
				}
			}

			private bool _ShowSizeColumn;
			public bool ShowSizeColumn
			{
				get => _ShowSizeColumn;
				set
				{
					if (_ShowSizeColumn == value)
						return;
					_ShowSizeColumn = value;
					OnPropertyChanged(nameof(ShowSizeColumn));
					if (value)
						_Collection.OptionalColumns |= OptionalColumnFlags.Size;
					else
						_Collection.OptionalColumns &= ~OptionalColumnFlags.Size;
				}
			}
		}


		public FilterExpressionEngineDescriptor FavoritesFilter => _Collection.FavoritesFilter;
		public TextFilterExpressionEngineDescriptor TextFilter => _Collection.TextFilter;

		public IWatchWindowPresetManager PresetManager { get; }
		public WatchSheetMapping SelectedPreset
		{
			get => _SelectedPreset;
			set => SetSelectedPreset(value, true);
		}
		
		/// <summary>
		/// Ignored entirely for a fixed source. When bringToFrontIfNeeded is set and the sheet is
		/// already shown by another window, that window is asked to activate and the property
		/// change is raised so a bound selector snaps back to this window's own preset.
		/// </summary>
		private void SetSelectedPreset(WatchSheetMapping value, bool bringToFrontIfNeeded)
		{
			if (FixedSource != null)
				return;

			if (bringToFrontIfNeeded)
			{
				var existingMapping = value?.GetActiveModel();
				if (existingMapping != null)
				{
					(existingMapping as ModelImpl)?.RequestActivation?.Invoke(existingMapping, EventArgs.Empty);
					OnPropertyChanged(nameof(SelectedPreset));
					return;
				}
			}

			// Switching presets always turns off the favorites-only filter.
			FavoritesFilter.ShowFavoritesOnly = false;
			var oldMapping = _SelectedPreset;
			if (oldMapping != null)
			{
				// The old sheet receives the current tree and column options before being
				// detached, so edits are not lost when switching or disposing.
				ExportToSheet(oldMapping);
				oldMapping.SetModel(null);
			}

			_SelectedPreset = value;

			if (value != null)
			{
				_SelectedPreset.SetModel(this);
				_SelectedPresetName = _SelectedPreset.GetPresetName();
				// Column toggles are set from the new sheet's options; each setter updates the
				// collection's flags immediately.
				ColumnStates.ShowAddressColumn = value.Options.Address;
				ColumnStates.ShowSizeColumn = value.Options.Size;
				ColumnStates.ShowTypeColumn = value.Options.Type;
			}
			OnPropertyChanged(nameof(SelectedPreset));
			_Collection.RestoreOptions(value);

			// Live mode follows the sheet's engine ID; a null value turns it off.
			UseLiveMode = value?.EngineID == "LiveMemory";
			TitleChanged?.Invoke(this, EventArgs.Empty);
			UpdateInstanceID();
		}
		WatchSheetMapping _SelectedPreset;
		public bool IsFixedSource => FixedSource != null;

		internal bool _UseLiveMode;

		private SharedAccessProtectedMemoryStream _LiveMemory;

		/// <summary>
		/// Wires the model to the debugger, settings and live watch preferences, builds the
		/// collection and then loads the initial preset. A fixed source replaces preset handling:
		/// no PresetManager subscription is made and no preset is loaded.
		/// </summary>
		public ModelImpl(IDebugToolWindowHost host, ToolWindowParticipant participant, string instanceID, IWatchWindowPresetManager presetManager, Action<string> requestAnotherWindow, QuickWatchContext popupContext, LiveExecutionScheduler scheduler, IManagedExpressionSource fixedSource) : base(DebugToolWindowChannels.Create(participant, "WatchToolWindow"))
		{
			_Host = host;
			PresetManager = presetManager;
			_Control = new WatchToolWindow(this);
			_Debugger = host.DebugController.AsyncGet();
			_Debugger.DebugLifecycleEvent += _Debugger_DebugLifecycleEvent;
			_GUIService = host.GUIService;
			_RequestAnotherWindow = requestAnotherWindow;
			PopupContext = popupContext;

			Preferences = host.DebugController.GetSettings().GetOrLoad<DebuggerExpressionPreferences>();
			_Settings = host.DebugController.GetPersistedSettings().GetOrLoad<DebuggerExpressionSettings>();
			Preferences.ValueChanged += _Preferences_ValueChanged;

			_ContextMenu = new ContextMenuHelper(popupContext);
			popupContext.LiveWatchPreferences.ValueChanged += LiveWatchPreferences_ValueChanged;

			IManagedExpressionDescriptor[] fixedExpressions = null;
			if (fixedSource != null)
				fixedExpressions = System.Array.Empty<IManagedExpressionDescriptor>();

			_Collection = new OutputCollectionManager(host.DebugController.CreateExpressionRoot(), popupContext, scheduler, _GUIService.ReportException, fixedExpressions);
			ColumnStates = new OptionalColumnStates(_Collection);

			// Pushes the initial all-false toggles into the collection so its flags match
			// ColumnStates.
			ColumnStates.UpdateCollection();
			if (fixedSource != null)
			{
				_FixedSourceContainer = new ManagedExpressionSourceContainer(fixedSource, _Collection);
				fixedSource.PropertyChanged += FixedSource_PropertyChanged;
				Extension = fixedSource.Extension;
			}

			PortableSimpleControl.MonitorVisibility(_Control, ApplyVisibility);

			// Example: "preset:Live Watch" gives "Live Watch", and a null ID gives "Default"; any
			// other ID leaves the name null, so DoLoadPreset then loads nothing.
			if (instanceID?.StartsWith(Constants.CustomWatchPrefix) ?? true)
				_SelectedPresetName = instanceID?.Substring(Constants.CustomWatchPrefix.Length) ?? Constants.DefaultPresetName;

			if(fixedSource == null)
			{
				PresetManager.Changed += DoLoadPreset;
				DoLoadPreset(false);
			}
			// Picks up a live memory stream if the debugger already has threads at construction
			// time.
			UpdateLiveEngine();
		}

		private void FixedSource_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(IManagedExpressionSource.Extension))
				Extension = FixedSource?.Extension;
		}

		private void LiveWatchPreferences_ValueChanged(ManagedPreferences<LiveWatchPreferences> sender, ManagedPreferencesChangeEvent<LiveWatchPreferences> args)
		{
			OnPropertyChanged(nameof(LiveWatchUpdatePeriodText));
		}

		/// <summary>
		/// Moves the PropertyChanged subscription from the old extension to the new one and
		/// refreshes every property derived from it; setting null in Dispose detaches the handler.
		/// </summary>
		public OperationListenerExtension Extension
		{
			get => _Extension;
			private set
			{
				if (_Extension == value)
					return;
				if(_Extension != null)
					_Extension.PropertyChanged -= Ext_PropertyChanged;
				_Extension = value;
				if(_Extension != null)
					_Extension.PropertyChanged += Ext_PropertyChanged;
				OnPropertyChanged(nameof(Extension));
				OnPropertyChanged(nameof(OverlayStatus));
				OnPropertyChanged(nameof(OverlayCommands));
				OnPropertyChanged(nameof(ShowLiveColumn));
			}
		}
		OperationListenerExtension _Extension;

		/// <summary>
		/// Has no equality check, so every assignment re-applies the preferred engine to the
		/// collection.
		/// </summary>
		public bool UseLiveMode
		{
			get => _UseLiveMode;
			set
			{
				_UseLiveMode = value;
				_Collection?.SetPreferredEngine(_LiveMemory, value);
				OnPropertyChanged(nameof(UseLiveMode));
				OnPropertyChanged(nameof(ShowLiveColumn));
			}
		}

		/// <summary>
		/// True only when not already in live mode, the current live memory reports support, and
		/// the extension is not a StaticDataDisclaimerExtension.
		/// </summary>
		public bool ShowLiveColumn => !UseLiveMode && (_LiveMemory?.IsSupported ?? false) && !(Extension is StaticDataDisclaimerExtension);

		private void Ext_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(OperationListenerExtension.GlobalStatus))
				OnPropertyChanged(nameof(OverlayStatus));
			if (e.PropertyName == nameof(OperationListenerExtension.GlobalCommands))
				OnPropertyChanged(nameof(OverlayCommands));
		}

		public Status OverlayStatus => Extension?.GlobalStatus;
		public GlobalCommand[] OverlayCommands => Extension?.GlobalCommands;
		public BackgroundTaskContainer BackgroundTaskContainer => _Debugger.BackgroundTaskContainer;

		/// <summary>
		/// Only process start, launch and breakpoint events re-scan the threads for live memory;
		/// other lifecycle events are ignored.
		/// </summary>
		private void _Debugger_DebugLifecycleEvent(object sender, DebugLifecycleEvent e)
		{
			switch (e)
			{
				case DebugLifecycleEvent.ProcessStarted _:
				case DebugLifecycleEvent.Breakpoint _:
				case DebugLifecycleEvent.ProcessLaunched _:
					UpdateLiveEngine();
					break;
			}
		}

		void UpdateLiveEngine()
		{
			// Takes the first non-null LiveMemory among DebugToolsTargetThreadContext threads;
			// null when there are none or GetThreads returns null.
			_LiveMemory = _Debugger.GetThreads()?.OfType<DebugToolsTargetThreadContext>().Select(t => t.LiveMemory).Where(a => a != null).FirstOrDefault();
			_Collection.SetPreferredEngine(_LiveMemory, UseLiveMode);
			OnPropertyChanged(nameof(ShowLiveColumn));
		}

		private void _Preferences_ValueChanged(ManagedPreferences<DebuggerExpressionPreferences> sender, ManagedPreferencesChangeEvent<DebuggerExpressionPreferences> args)
		{
			// Any preference change makes the collection reparse its engines, not only a change to
			// auto-completion.
			_Collection.ReparseEngines();
			OnPropertyChanged(nameof(AutoCompleteExpressions));
		}

		public bool AutoCompleteExpressions
		{
			get => Preferences.Value.AutoCompleteWatchExpressions;
			set
			{
				Preferences.MarkUnsaved().AutoCompleteWatchExpressions = value;
				Preferences.NotifyValueChanged();
			}
		}

		/// <summary>
		/// Text that does not parse as an int is not stored; the change notification is still
		/// raised so the bound box reverts to the stored interval. Example: "250" stores 250, "abc"
		/// shows the old value again.
		/// </summary>
		public string LiveWatchUpdatePeriodText
		{
			get => PopupContext.LiveWatchPreferences.Value.UpdateInterval.ToString();
			set
			{
				if (int.TryParse(value, out var val))
				{
					PopupContext.LiveWatchPreferences.MarkUnsaved().UpdateInterval = val;
					PopupContext.LiveWatchPreferences.NotifyValueChanged();
				}
				OnPropertyChanged(nameof(LiveWatchUpdatePeriodText));
			}
		}

		public string[] SuggestedLiveWatchPeriods { get; } = DataExtensions.ArraySelect(LiveExecutionScheduler.WatchUpdatePeriods, i => i.ToString());
		
		private void DoLoadPreset(object sender, EventArgs args) => DoLoadPreset(false);
		private bool _IsVisible, _ReloadPending;

		/// <summary>
		/// While hidden, a reload is only recorded in _ReloadPending and replayed by
		/// ApplyVisibility; evenIfHidden forces it. If the preset is already active in another
		/// window, this window drops its preset name instead of sharing the sheet.
		/// </summary>
		private void DoLoadPreset(bool evenIfHidden = false)
		{
			if (!_IsVisible && !evenIfHidden)
			{
				_ReloadPending = true;
				return;
			}

			_ReloadPending = false;
			if (_SelectedPresetName != null)
			{
				var mapping = PresetManager.GetPreset(_SelectedPresetName, EffectiveEngineID);
				// The Live Watch preset always uses the live engine, whatever engine ID it was
				// requested with.
				if (_SelectedPresetName == Constants.LiveWatchPresetName)
					mapping.EngineID = "LiveMemory";
				if (mapping.GetActiveModel() != null)
					_SelectedPresetName = null;
				else
					SetSelectedPreset(mapping, false);
			}
		}


		/// <summary>
		/// A fixed source only listens for expression changes while visible. Otherwise becoming
		/// visible replays a deferred preset load. Hiding passes null to the collection, so no
		/// nodes count as presented.
		/// </summary>
		private void ApplyVisibility(bool isVisible)
		{
			_IsVisible = isVisible;
			if (_FixedSourceContainer != null)
			{
				_FixedSourceContainer.UpdateVisibility(isVisible);
			}
			else if(isVisible && _ReloadPending)
				DoLoadPreset(false);

			_Collection.SetVisible(isVisible ? _PresentedNodes : null);
		}

		/// <summary>
		/// Unsubscribes every handler added in the constructor. Detaching the preset exports the
		/// tree into its sheet, so this has to run before the collection is disposed.
		/// </summary>
		public override void Dispose()
		{
			if(FixedSource != null)
				FixedSource.PropertyChanged -= FixedSource_PropertyChanged;
			Extension = null;
			PopupContext.LiveWatchPreferences.ValueChanged -= LiveWatchPreferences_ValueChanged;
			_Debugger.DebugLifecycleEvent -= _Debugger_DebugLifecycleEvent;
			_FixedSourceContainer?.Dispose();
			Preferences.ValueChanged -= _Preferences_ValueChanged;
			PresetManager.Changed -= DoLoadPreset;
			SetSelectedPreset(null, false);
			_Collection.Dispose();
			base.Dispose();
		}

		public void DeleteNodes(DebugExpressionNode[] nodes)
		{
			// Expressions of a fixed source cannot be deleted from the window.
			if (IsFixedSource)
				return;
			_Collection.SafeDeleteNodes(nodes);
		}

		/// <summary>
		/// Example: "Default" gives "Watch", "Live Watch" stays as is, and "Foo" gives "Watch -
		/// Foo"; a fixed source uses its own title or "Expressions".
		/// </summary>
		public string Name
		{
			get
			{
				var fixedSource = FixedSource;
				if(fixedSource != null)
					return fixedSource.GetTitle() ?? "Expressions";

				if (_SelectedPresetName == Constants.DefaultPresetName)
					return "Watch";
				else if(_SelectedPresetName == Constants.LiveWatchPresetName)
					return Constants.LiveWatchPresetName;
				else
					return "Watch - " + _SelectedPresetName;
			}
		}
		public object Icon => PortableDebugToolWindowType.Watch;
		public object Control => _Control;

		public HyperTreeModel<DebugExpressionNode> Tree => _Collection.OutputTree;
		public MutableMemoryDebuggerGUI DebuggerGUI => _Debugger.ComputeGUI();

		private DebugExpressionNode[] _PresentedNodes;

		/// <summary>
		/// Stores the rows reported by the latest layout pass and reapplies visibility so the
		/// collection sees them at once, provided the window is visible.
		/// </summary>
		internal void OnNodesPresented(DebugExpressionNode[] debugExpressionNodes)
		{
			_PresentedNodes = debugExpressionNodes;
			ApplyVisibility(_IsVisible);
		}

		public event EventHandler TitleChanged;
		public event EventHandler RequestActivation;
		public event EventHandler RequestClose;
		public event TypedEventHandler<IDebugToolWindow, InstanceIDChangedEventArgs> InstanceIDChanged;
		public DateTime LastActivationTime { get; private set; }
		/// <summary>
		/// Null for the default preset, so the default window has no instance ID.
		/// </summary>
		public string InstanceID => _SelectedPreset != null ? ComputeWindowInstanceID(_SelectedPreset) : null;
		public void OnFocusStateChanged(FocusState state)
		{
			// Any state other than Unfocused counts as an activation.
			if (state != FocusState.Unfocused)
				LastActivationTime = DateTime.Now;
		}

		/// <summary>
		/// Null means the normal engine; "LiveMemory" is also the ID stored in sheets and passed to
		/// PresetManager.
		/// </summary>
		private string EffectiveEngineID => _UseLiveMode ? "LiveMemory" : null;

		/// <summary>
		/// New presets are attached directly, without the check for another active window.
		/// </summary>
		internal void CreateNewPreset(bool useLiveMode) => SetSelectedPreset(PresetManager.CreateUnboundPreset(useLiveMode ? "LiveMemory" : null), false);
		internal void RenamePreset()
		{
			var preset = this.SelectedPreset;
			if (preset != null)
			{
				// A null result from the input box leaves the preset, its name and the title
				// unchanged.
				var newName = _GUIService.InputBoxService.ShowInputBox("Rename preset", "Enter the new preset name:", preset.GetPresetName());
				if (newName != null)
				{
					preset.RenamePreset(newName);
					_SelectedPresetName = newName;
					TitleChanged?.Invoke(this, EventArgs.Empty);
					UpdateInstanceID();
				}
			}
		}

		/// <summary>
		/// Inverse of the constructor's parsing. Example: "Foo" gives "preset:Foo", while "Default"
		/// gives null.
		/// </summary>
		string ComputeWindowInstanceID(WatchSheetMapping preset) => preset.GetPresetName() == Constants.DefaultPresetName ? null : (Constants.CustomWatchPrefix + preset.GetPresetName());

		private void UpdateInstanceID()
		{
			InstanceIDChanged?.Invoke(this, new InstanceIDChangedEventArgs(InstanceID));
		}

		/// <summary>
		/// Copies the tree through the collection, then the column toggles and current engine ID
		/// into the sheet's options.
		/// </summary>
		public void ExportToSheet(WatchSheetMapping mapping)
		{
			_Collection.ExportToSheet(mapping);
			mapping.Options.Address = ColumnStates.ShowAddressColumn;
			mapping.Options.Size = ColumnStates.ShowSizeColumn;
			mapping.Options.Type = ColumnStates.ShowTypeColumn;
			mapping.EngineID = EffectiveEngineID;
		}
		public void OpenSheetExternally(WatchSheetMapping mapping) => _RequestAnotherWindow?.Invoke(ComputeWindowInstanceID(mapping));

		public void DeleteSheet(WatchSheetMapping mapping)
		{
			// The question shows the preset name and its count of user expressions; declining
			// leaves everything unchanged.
			if (!_GUIService.MessageBox.Confirm($"Do you want to delete the '{mapping.GetPresetName()}' preset containing {mapping.UserExpressions?.Count} items?", CommonMessageBoxImageType.Warning))
				return;
			var model = mapping.GetActiveModel();
			// A window currently showing the sheet is asked to close before the sheet is deleted.
			if (model != null)
				(model as ModelImpl)?.RequestClose?.Invoke(model, EventArgs.Empty);
			mapping.Delete();

			// When no independent presets remain, this window falls back to the default preset.
			if (PresetManager.GetIndependentPresets().Length == 0)
			{
				_SelectedPresetName = Constants.DefaultPresetName;
				DoLoadPreset(false);
			}
		}


		public void GoToDefinition(DebugExpressionNode node)
		{
			if (node == null)
				return;
			// Tag nodes have no definition to open.
			if (node.IsTag())
				return;

			ContextMenuHelper.OpenSourceFile(_Debugger, node, _GUIService);
		}
		ContextMenuHelper _ContextMenu;

		/// <summary>
		/// After the shared helper fills the menu, the loop scans from the end and stops at the
		/// last separator. Both submenus are inserted just before it, Expand/Collapse first, then
		/// Copy/Export. If the menu has no separator, neither submenu is added.
		/// </summary>
		public void RebuildContextMenu(Avalonia.Controls.ContextMenu menu)
		{
			_ContextMenu.RebuildContextMenu(menu, Tree.SelectedNode, _GUIService, null);
			for (int i = menu.Items.Count - 1; i >= 0; i--)
				if (menu.Items[i] is Separator)
				{
					MenuItem expandItem = new MenuItem();
					expandItem.Header = "Expand/Collapse";

					if (Tree.SelectedNode is { } node)
					{
						// The lambdas capture the node selected when the menu was built, not
						// whichever node is selected when an item is clicked.
						expandItem.Items.Add(MakeSimpleItem("Expand '" + node.Name + "' recursively", () =>
						{
							// Recursive expansion runs inside a BatchUpdates scope so the tree's
							// changes are grouped into one update.
							using (Tree.BatchUpdates(false))
								node.ExpandRecursively(true);
						}));
						expandItem.Items.Add(MakeSimpleItem("Collapse '" + node.Name + "' recursively", () =>
						{
							using (Tree.BatchUpdates(false))
								node.ExpandRecursively(false);
						}));
					}
					expandItem.Items.Add(MakeSimpleItem("Collapse all recursively", () =>
					{
						using (Tree.BatchUpdates(false))
							foreach (var sn in Tree.RootNodes)
								sn.ExpandRecursively(false);
					}));

					menu.Items.Insert(i++, expandItem);

					MenuItem exportItem = new MenuItem();
					exportItem.Header = "Copy/Export";

					if (Tree.SelectedNode is { } node2)
					{
						exportItem.Items.Add(MakeSimpleItem("Copy Value", () => Clipboard.Set(menu.PlacementTarget, node2.GetValueOrNull())));
						exportItem.Items.Add(MakeSimpleItem("Copy Values Recursively", () =>
						{
							System.Text.StringBuilder sb = new System.Text.StringBuilder();
							// DumpValues writes the node and its children into one builder,
							// starting at depth 0; the text goes to the clipboard of the menu's
							// placement target.
							node2.DumpValues(sb, 0);
							Clipboard.Set(menu.PlacementTarget, sb.ToString());
						}));
					}
					exportItem.Items.Add(MakeSimpleItem("Copy All Values Recursively", () =>
					{
						System.Text.StringBuilder sb = new System.Text.StringBuilder();
						foreach (var sn in Tree.RootNodes)
							sn.DumpValues(sb, 0);
						Clipboard.Set(menu.PlacementTarget, sb.ToString());
					}));
					menu.Items.Insert(i++, exportItem);
					return;
				}
		}

		/// <summary>
		/// Builds a menu item whose click runs the handler with no arguments.
		/// </summary>
		static MenuItem MakeSimpleItem(string text, Action clickHandler)
		{
			MenuItem item = new MenuItem();
			item.Header = text;
			item.Click += (sender, args) => clickHandler();
			return item;
		}


		/// <summary>
		/// Loads a pending preset even while hidden, then reuses the first placeholder root node
		/// for the new expression and opens it for editing. An exception is thrown when the tree
		/// has no placeholder.
		/// </summary>
		public void AddItem(WatchExpressionRequest request, TimeBudget timeBudget)
		{
			if (_ReloadPending)
				DoLoadPreset(true);
			DebugExpressionNode target = Tree.RootNodes.FirstOrDefault(i => i.IsPlaceholder()) ?? throw new System.Exception("Watch collection is not editable");
			target.Reset(request.Expression, request.PreprocessedExpressionIfDifferent);
			Tree.InitiateEdit(target);
		}

		public IExpressionAutocompleteSession TryStartCompletionSession(PortableTextBox textBox, string text, ref int insertionPoint, char newCharacter) => ExpressionAutocompletion.StartSession(Preferences.Value.AutoCompleteWatchExpressions, _Debugger, _UseLiveMode, textBox, text, ref insertionPoint, newCharacter);

		public void ExpandDeepMatches()
		{
			_Collection.ExpandDeepMatches();
		}

		/// <summary>
		/// Null matches the normal engine and "LiveMemory" matches live mode.
		/// </summary>
		public bool IsCompatibleEngineID(string providerKey) => EffectiveEngineID == providerKey;
	}

	/// <summary>
	/// Feeds a fixed expression source into the collection, listening to it only while the window
	/// is visible.
	/// </summary>
	public class ManagedExpressionSourceContainer : IDisposable, IExpressionChangeListener
	{
		public readonly IManagedExpressionSource Source;
		private readonly OutputCollectionManager _Collection;
		private bool _IsVisible;

		public ManagedExpressionSourceContainer(IManagedExpressionSource source, OutputCollectionManager collection)
		{
			Source = source;
			_Collection = collection;
		}

		/// <summary>
		/// Holds the last array sent to the collection; arrays are compared by reference, so
		/// returning the same instance again triggers no update.
		/// </summary>
		IManagedExpressionDescriptor[] _LastProcessedExpressions;
		public void UpdateVisibility(bool show)
		{
			this._IsVisible = show;
			Source.SetExpressionChangeListener(show ? this : null);
			// The handler is always removed first, so repeated calls with show true never
			// subscribe it twice.
			Source.ExpressionsChanged -= OnExpressionsChanged;

			if (show)
			{
				Source.ExpressionsChanged += OnExpressionsChanged;
				// Catches changes made while the window was hidden, since no events were received
				// then.
				CheckForChanges();
			}
		}

		private void OnExpressionsChanged(object sender, EventArgs e)
		{
			if(_IsVisible)
				CheckForChanges();
		}

		private void CheckForChanges()
		{
			var expressions = Source.GetExpressions();
			// A null expression list is ignored and keeps the previous contents.
			if (expressions == null)
				return;
			if (expressions != _LastProcessedExpressions)
			{
				_LastProcessedExpressions = expressions;
				_Collection.UpdateExpressions(expressions);
			}
		}

		public void Dispose()
		{
			Source.ExpressionsChanged -= OnExpressionsChanged;
			Source.SetExpressionChangeListener(null);
		}
	}

	/// <summary>
	/// Completion provider for the editable labels; it reads the model's preference and live mode
	/// on each request, so toggling either takes effect without recreating it.
	/// </summary>
	private class ExpressionCompletionProvider : IEditableLabelCompletionProvider
	{
		private ModelImpl _Model;
		public ExpressionCompletionProvider(ModelImpl model) => _Model = model;
		public IExpressionAutocompleteSession TryStartCompletionSession(PortableTextBox textBox, string text, ref int insertionPoint, char newCharacter) =>
			ExpressionAutocompletion.StartSession(_Model.Preferences.Value.AutoCompleteWatchExpressions, _Model._Debugger, _Model._UseLiveMode, textBox, text, ref insertionPoint, newCharacter);
	}

	/// <summary>
	/// CustomWatchPrefix marks instance IDs that carry a preset name, and LiveWatchInstanceID is
	/// the ID of the Live Watch preset, "preset:Live Watch".
	/// </summary>
	public static class Constants
	{
		public const string CustomWatchPrefix = "preset:";
		public const string DefaultPresetName = "Default";
		public const string LiveWatchPresetName = "Live Watch";
		public const string LiveWatchInstanceID = CustomWatchPrefix + LiveWatchPresetName;
	}
}
