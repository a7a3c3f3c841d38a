using System;
using System.Windows.Controls;
using Dravidor.Core.Tools;
using DravidorDevTools.Debugging;

namespace GardaTec.Debugging.ToolWindows
{
	// The fields and constructor of the watch window's model (the constructor as the workbench
	// calls it: `new WatchToolWindow.ModelImpl(r.Ide, _AuxiliaryWindows.AddChild(null, null),
	// r.InstancePath, debugger.Evaluator, OpenWatchWindow, CreateWatchSettings(), records, source)`).
	public partial class WatchToolWindow
	{
		public partial class ModelImpl
		{
			internal readonly DebuggerSession _Debugger;
			readonly AppHost _GUIService;
			readonly ExpressionCollection _Collection;
			readonly WatchToolWindow _Control;
			readonly DebugExpressionMenuBuilder _ContextMenu;
			readonly Action<string> _RequestAnotherWindow;
			readonly ManagedExpressionSourceContainer _FixedSourceContainer;
			PresetManager.Preset _SelectedPreset;
			string _SelectedPresetName;
			ExtensionHost _Extension;
			ExpressionValue3 _LiveMemory;
			internal bool _UseLiveMode;
			bool _IsVisible;
			bool _ReloadPending;
			DebugExpressionNode[] _PresentedNodes;

			public ModelImpl(IWorkspaceContext host, SystematicScope scope, string instancePath, PresetManager presetManager, Action<string> requestAnotherWindow, LiveWatchExpression popupContext, RecordManager records, IExpressionSource fixedSource)
				: base(scope)
			{
				_Debugger = host.Cache.DebugSession;
				_GUIService = host.Owner;
				PresetManager = presetManager;
				PopupContext = popupContext;
				_RequestAnotherWindow = requestAnotherWindow;
				Preferences = popupContext.ExpressionPreferences;
				SuggestedLiveWatchPeriods = Array.ConvertAll(RecordManager.SuggestedLiveWatchIntervals, i => i.ToString());
				_ContextMenu = new DebugExpressionMenuBuilder(popupContext);
				_Collection = ExpressionCollection.ForWatchWindow(popupContext, _Debugger);
				ColumnStates = new OptionalColumnStates(_Collection);

				if (fixedSource != null)
				{
					_FixedSourceContainer = new ManagedExpressionSourceContainer(fixedSource, _Collection);
					fixedSource.PropertyChanged += FixedSource_PropertyChanged;
					Extension = fixedSource.Extension;
				}
				else
				{
					// "preset:Name" opens the preset of that name; no instance path opens the default one.
					const string prefix = "preset:";
					_SelectedPresetName = instancePath != null && instancePath.StartsWith(prefix) ? instancePath.Substring(prefix.Length) : "Default";
					PresetManager.PresetListChanged += DoLoadPreset;
				}

				PopupContext.LiveWatchPreference.ValueChanged += LiveWatchPreferences_ValueChanged;
				Preferences.ValueChanged += _Preferences_ValueChanged;
				_Debugger.DebugLifecycleEvent += _Debugger_DebugLifecycleEvent;
				UpdateLiveEngine();

				_Control = new WatchToolWindow(this);
				_Control.IsVisibleChanged += (s, e) => ApplyVisibility((bool)e.NewValue);
				DoLoadPreset(true);
			}

			/// <summary>The expression settings the window's popups and values use.</summary>
			public LiveWatchExpression PopupContext { get; }
			public PreferenceStore<DebuggerExpressionPreferences> Preferences { get; }

			static MenuItem MakeSimpleItem(string header, Action action)
			{
				var item = new MenuItem { Header = header };
				item.Click += (s, e) => action();
				return item;
			}

			public partial class OptionalColumnStates
			{
				readonly ExpressionCollection _Collection;
				bool _ShowTypeColumn, _ShowAddressColumn, _ShowSizeColumn;
			}
		}

		public partial class ManagedExpressionSourceContainer
		{
			public readonly IExpressionSource Source;
			readonly ExpressionCollection _Collection;
			bool _IsVisible;
			DebugValue[] _LastProcessedExpressions;
		}
	}
}
