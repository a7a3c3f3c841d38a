using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Dravidor.Core.Tools;
using DravidorDevTools.Debugging;

namespace GardaTec.Debugging.ToolWindows
{
	// The fields and constructor of the graph window's model, with the constructor as the
	// workbench calls it: `new GraphToolWindow.ModelImpl(request.Ide, _AuxiliaryWindows.AddChild(null, null),
	// request.InstancePath, _Controller.core.Debugger.Sessions.Records, OpenGraphWindow)`.
	public partial class GraphToolWindow
	{
		public partial class ModelImpl
		{
			/// <summary>The instance path of a window that shows another sheet than the default one: "graph:" and the sheet's name.</summary>
			public const string CustomGraphPrefix = "graph:";

			readonly GraphToolWindow _Control;
			internal readonly DebuggerSession _Debugger;
			readonly AppHost _GUIService;
			readonly PreferenceStore<DebuggerGraphPreferences> _Preferences;
			readonly PreferenceStore<LiveWatchPreferences> _LiveWatchPreferences;
			readonly Action<string> _RequestAnotherWindow;
			RecordManager.GraphPreset _SelectedPreset;
			string _SelectedPresetName;
			string _TopTip;
			bool _IsVisible, _ReloadPending, _IsStarting, _FreezeYScale;
			GridView _Document;
			/// <summary>Completions in the legend's expression boxes include what the live watch can read.</summary>
			internal bool _UseLiveModeForCompletions = true;

			public PreferenceStore<DebuggerExpressionPreferences> ExpressionPreferences { get; }
			public PreferenceHolder<DebuggerExpressionSettings> ExpressionSettings { get; }
			/// <summary>The tips at the pointer (values of the series there) and the range functions of a selection.</summary>
			public GraphDataHints GraphOverlays { get; }

			public ModelImpl(IWorkspaceContext host, SystematicScope scope, string instancePath, RecordManager recordManager, Action<string> requestAnotherWindow)
				: base(scope)
			{
				RecordManager = recordManager;
				_Debugger = host.Cache.DebugSession;
				_GUIService = host.Owner;
				_RequestAnotherWindow = requestAnotherWindow;
				var services = recordManager.Services;
				_Preferences = services.SavedGraphPreferences();
				ExpressionPreferences = services.SavedExpressionPreferences();
				ExpressionSettings = services.LocalSavedSettings();
				_LiveWatchPreferences = ((PreferenceProvider)host.Cache.PreferencesFile).GetPreferences<LiveWatchPreferences>();
				GraphOverlays = new GraphDataHints(services);
				RecentTimeScopes = new RecentTimeScopeManager(_GUIService, _Preferences);
				SuggestedLiveWatchPeriods = Array.ConvertAll(RecordManager.SuggestedLiveWatchIntervals, i => i.ToString());
				SuggestedGraphPeriods = Array.ConvertAll(RecordManager.SuggestedGraphIntervals, i => i.ToString());

				_Debugger.DebugLifecycleEvent += _Debugger_DebugLifecycleEvent;
				_Preferences.ValueChanged += _Preferences_ValueChanged;
				_LiveWatchPreferences.ValueChanged += _LiveWatchPreferences_ValueChanged;
				RecordManager.AddChangeNotificationHandler(OnSheetsLoaded);
				RecordManager.PresetsChanged += OnPresetsChanged;

				// "graph:Speed" shows the sheet "Speed"; no name (or another form) the default sheet.
				if (instancePath != null && instancePath.StartsWith(CustomGraphPrefix))
					_SelectedPresetName = instancePath.Substring(CustomGraphPrefix.Length);
				else
					_SelectedPresetName = RecordManager.DefaultPresetName;

				// IntroHintMask stays 0 until HideTopBar sets it to 1.
				if (_Preferences.Value.IntroHintMask == 0)
					TopTip = "Add expressions to the legend to plot how their values change while the program runs.";

				_Control = new GraphToolWindow(this);
				_Control.Resources["ExpressionCompletionProvider"] = new ExpressionCompletionProvider(this);
				_Control.IsVisibleChanged += (s, e) => ApplyVisibility((bool)e.NewValue);
				// The window is not shown yet: this only marks the sheet to load on first show.
				DoLoadPreset();
			}

			/// <summary>The rows of the legend: the expressions of the shown sheet.</summary>
			public RecordManager.WatchItem[] LegendItems => _SelectedPreset?.GetNodes() ?? Array.Empty<RecordManager.WatchItem>();

			void OnPresetItemsChanged(object sender, EventArgs e) => OnPropertyChanged(nameof(LegendItems));

			void OnPresetsChanged(object sender, EventArgs e)
			{
				TitleChanged?.Invoke(this, EventArgs.Empty);
			}

			public partial class RecentTimeScopeManager
			{
				readonly AppHost _GUIService;
				readonly PreferenceStore<DebuggerGraphPreferences> _Preferences;
				GridView _Document;
				List<ScopeItem> _ScopeItems;

				partial class ScopeItem
				{
					readonly RecentTimeScopeManager _Manager;

					public string Header { get; }
					/// <summary>The trailing window, in seconds (0: all data).</summary>
					public int Scope { get; }
					public MenuItem UIItem { get; }
				}
			}
		}
	}
}
