using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Dravidor.Core.Tools;
using DravidorDevTools.Debugging;

namespace GardaTec.Debugging.ToolWindows
{
	// The fields and constructor of the registers window's model, with the constructor as the
	// workbench calls it: `new CPURegistersToolWindow.ModelImpl(r.Ide, _AuxiliaryWindows.AddChild(null, null),
	// _Controller.CreateWatchSettings(), _Controller.core.Debugger.RegistersProvider, symbolSource)`.
	public partial class CPURegistersToolWindow
	{
		public partial class ModelImpl
		{
			internal readonly DebuggerSession _Debugger;
			internal readonly AppHost _GUIService;
			readonly CPURegistersToolWindow _Control;
			readonly DebugExpressionMenuBuilder _ContextMenu;
			readonly IAutoWatchCollection _AutoWatch;
			readonly RecordManager _Records;
			readonly ExpressionCollection _Collection;
			readonly IPageCollectionSource<WorkspaceLevelDebugPreferences> _WorkspacePreferences;
			/// <summary>The names of the registers and groups marked as favorites (one set for both).</summary>
			internal readonly HashSet<string> _FavoriteRegistersOrGroups = new HashSet<string>();
			/// <summary>The expressions used near the current line, for the "nearby" filter.</summary>
			internal readonly HashSet<string> _NearbyExpressions = new HashSet<string>();
			/// <summary>The register rows by name, kept across reloads so expansion and expressions survive.</summary>
			internal readonly Dictionary<string, RegisterNode> _ExpressionNodes = new Dictionary<string, RegisterNode>();
			/// <summary>The values of the registers when the current scope was first loaded: the baseline for "changed".</summary>
			readonly Dictionary<string, string> _LastValues = new Dictionary<string, string>();
			DebugFrame _ActiveFrame;
			int _FrameGeneration, _FrameGenerationForLastValues = -1, _ReloadGeneration;
			/// <summary>The groups the user expanded, by name: kept while the groups are made again at each stop.</summary>
			internal readonly HashSet<string> _ExpandedGroups = new HashSet<string>();
			ExecutionSnapshot2 _StateSnapshot;
			bool _IsStale, _IsVisible;

			public ModelImpl(IWorkspaceContext host, SystematicScope scope, LiveWatchExpression popupContext, IAutoWatchCollection autoWatch, RecordManager records)
				: base(scope)
			{
				_Debugger = host.Cache.DebugSession;
				_GUIService = host.Owner;
				_AutoWatch = autoWatch;
				_Records = records;
				Preferences = popupContext.ExpressionPreferences;
				_ContextMenu = new DebugExpressionMenuBuilder(popupContext);
				// The register values are not evaluated expressions: the collection only holds
				// the rows' synthetic expressions, so the context menu and details work on them.
				_Collection = new ExpressionCollection(popupContext, null);

				var workspacePreferences = host.Cache.Workspace?.GetSettingsSource<WorkspaceLevelDebugPreferences>();
				_WorkspacePreferences = workspacePreferences ?? new DefaultWorkspaceSettings<WorkspaceLevelDebugPreferences>();
				_WorkspacePreferences.ChunkEvent += _WorkspacePreferences_ChunkEvent;

				Tree = new ObservableTree<RegisterNodeBase>(true);
				FavoritesFilter = new FavoriteFilter();
				ChangedValuesFilter = new ChangedFilter();
				NearbyExpressionsFilter = new NearbyFilter(this);
				Tree.AddFilter(FavoritesFilter);
				Tree.AddFilter(ChangedValuesFilter);
				Tree.AddFilter(NearbyExpressionsFilter);

				_Control = new CPURegistersToolWindow(this);
				_Control.IsVisibleChanged += (s, e) => ApplyVisibility((bool)e.NewValue);
			}

			public PreferenceStore<DebuggerExpressionPreferences> Preferences { get; }
		}

		public partial class ModelImpl
		{
			public abstract partial class RegisterNodeBase
			{
				internal readonly ModelImpl _OuterModel;
				protected readonly int _Generation;

				/// <summary>Writes the node (and a group's registers, indented) as text.</summary>
				internal abstract void Export(ExpressionNodeExporter dest);

				/// <summary>Whether the user marked the register or group as a favorite.</summary>
				public abstract bool IsFavorite { get; set; }

				/// <summary>The rows below the node, as the view shows them.</summary>
				public ChildCollection<RegisterNodeBase> Children => GetChildren();

				/// <summary>
				/// Whether the view shows the node expanded; the view sets it. The groups are made
				/// again at each stop, so the model remembers which ones were expanded, by name.
				/// </summary>
				public bool IsExpandedInView
				{
					get => IsExpanded || (HasChildren && _OuterModel._ExpandedGroups.Contains(Name));
					set
					{
						if (HasChildren)
						{
							if (value)
								_OuterModel._ExpandedGroups.Add(Name);
							else
								_OuterModel._ExpandedGroups.Remove(Name);
						}
						SetIsExpandedFromGUIThread(value, Dravidor.Core.Tools.ExpandSource.UserInteraction);
						OnPropertyChanged(nameof(IsExpandedInView));
					}
				}

				/// <summary>The rows below the node that the filters show.</summary>
				public RegisterNodeBase[] VisibleChildren => GetChildren().Where(c => _OuterModel.Tree.IsShown(c)).ToArray();

				internal void OnFiltersChanged() => OnPropertyChanged(nameof(VisibleChildren));
			}

			public partial class RegisterGroupNode
			{
				readonly string _GroupName;
			}

			public partial class RegisterNode
			{
				RegisterEntryData _RegisterValue;
				int _LastKnownGeneration;
				readonly ExpressionAdapter _Adapter;

				/// <summary>The value as the view edits it: setting it asks the debugger to write the register.</summary>
				public string EditableValue
				{
					get => Value;
					set
					{
						if (value == null || value == Value)
							return;
						_Adapter.RequestValueChange(value);
					}
				}

				private partial class ExpressionAdapter
				{
					readonly string _Name;
					RegisterRef? _Handle;
					ValueInfo _Value;
					readonly DebuggerSession _Debugger;
					readonly ErrorReporter2 _GUIService;

					private partial class FixedRegisterValue
					{
						readonly string _RawString;
						readonly bool _IsEditable;
					}

					private partial class IntegralRegisterValue
					{
						readonly ExpressionValue _ScalarValue;
						readonly bool _IsEditable;
					}
				}
			}

			public partial class FavoriteFilter : FilterableRoot<RegisterNodeBase>
			{
				bool _ShowFavoritesOnly;
			}

			public partial class ChangedFilter : FilterableRoot<RegisterNodeBase>
			{
				bool _ShowChangedOnly;
			}

			public partial class NearbyFilter : FilterableRoot<RegisterNodeBase>
			{
				readonly ModelImpl _Outer;
				bool _ShowNearbyOnly;
			}
		}
	}
}
