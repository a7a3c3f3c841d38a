using System;
using System.Collections.Generic;
using System.Windows;
using Dravidor.Core.Tools;
using DravidorDevTools.Debugging;

namespace GardaTec.Debugging.ToolWindows
{
	// The fields and constructors of the threads window's model (the constructor as the workbench
	// calls it: `new ThreadsToolWindow.ModelImpl(request.Ide, _AuxiliaryWindows.AddChild(null, null))`).
	public partial class ThreadsToolWindow
	{
		/// <summary>The row the user selects is the tree's selection, which the window's commands act on.</summary>
		void ThreadList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			if ((sender as System.Windows.Controls.ListView)?.SelectedItem is ModelImpl.ThreadNodeBase node)
				Model.Tree.Select(node);
		}

		public partial class ModelImpl
		{
			readonly WindowSite _Host;
			readonly ThreadsToolWindow _Control;
			readonly PreferenceStore<CallStackPreferences> _StackPreferences;
			readonly Dictionary<DebuggedThread, ThreadNode> _ThreadNodes = new Dictionary<DebuggedThread, ThreadNode>();
			JointStopInfoModel _StopModel;
			bool _IsVisible;
			bool _FramesNeeded;

			public ModelImpl(IWorkspaceContext host, SystematicScope scope) : base(scope)
			{
				_Host = new WindowSite(host);
				Tree = new ObservableTree<ThreadNodeBase>(false);
				var preferences = (PreferenceProvider)host.Cache.PreferencesFile;
				_StackPreferences = preferences.GetPreferences<CallStackPreferences>();
				Preferences = new PreferencesModel(preferences.GetPreferences<ThreadViewPreferences>(), this);
				_Control = new ThreadsToolWindow(this);
				// The debugger is followed only while the window is shown.
				_Control.IsVisibleChanged += (s, e) => SetVisible((bool)e.NewValue);
			}

			/// <summary>The IDE as the window reaches it: the debugger of the current workspace.</summary>
			sealed class WindowSite
			{
				readonly IWorkspaceContext _Ide;

				public WindowSite(IWorkspaceContext ide) => _Ide = ide;

				public DebuggerSession Debugger => _Ide.Cache.DebugSession;
			}

			public abstract partial class ThreadNodeBase
			{
				ObservableLineExecutionState _SelectionState;

				/// <summary>The thread's number, or null for a frame.</summary>
				public abstract string ID { get; }
				public abstract IExpandableParent ParentExpandableNode { get; }
			}

			public partial class ThreadNode
			{
				readonly JointStopInfoModel _StopModel;
				readonly ModelImpl _OuterModel;
				public readonly DebuggedThread Thread;
			}

			public partial class ThreadFrameNode
			{
				readonly ThreadNode _Parent;

				public ThreadFrameNode(ThreadNode parent, DebugFrame frame)
				{
					_Parent = parent;
					Frame = new SourceFrameViewModel(frame, null);
					frame.PropertyChanged += Frame_PropertyChanged;
					UpdateSelectionState();
				}
			}

			public partial class PreferencesModel
			{
				readonly ModelImpl _Model;
				readonly PreferenceStore<ThreadViewPreferences> _Preferences;
			}
		}
	}
}
