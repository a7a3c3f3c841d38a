/*
 * A split button that starts debugging. Its drop-down lets the user pick a project or a single
 * launch target, replay a recorded session, set how many recordings are kept and toggle recording.
 * The caption shows the active project's name. The control listens to workspace state changes only
 * while it is visible and refreshes the caption each time it becomes visible, so changes made
 * while hidden still show. The drop-down is rebuilt on every opening, and each project or target
 * item calls back into LaunchDebuggingAdvanced.
 */
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.IDE.Framework.Debugging;
using DravidorDevTools;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dravidor.GUI.Portable.Dialogs.Common;

namespace Dravidor.IDE.GUI.Auxiliary
{
	/// <summary>
	/// Interaction logic for StartupTargetSelector.xaml
	/// </summary>
	public partial class StartupTargetSelector : UserControl, IAssociatedNodeView
	{
		public StartupTargetSelector(MainWorkspace ide, IMenuElement associatedNode, ErrorReporter2 GuiService)
		{
			this._IDE = ide;
			this.AssociatedNode = associatedNode;
			this._GuiService = GuiService;
			this.Model = new ModelImpl();
			InitializeComponent();
			_VisibilitySubscription = PortableSimpleControl.MonitorVisibility(this, e =>
			{
				if (e)
				{
					_IDE.workspace.StateChanged += Workspace_WorkspaceEvent;
					UpdateStartupTargetName();
				}
				else
					_IDE.workspace.StateChanged -= Workspace_WorkspaceEvent;
			});
		}

		private void Workspace_WorkspaceEvent(ProjectWorkspace sender, SelectionEventArgs e)
		{
			if (e is SelectionEventArgs.EmptySelectionEventArgs || e is SelectionEventArgs.PathChangedEventArgs)
				UpdateStartupTargetName();
		}

		private void UpdateStartupTargetName()
		{
			// With no active project the caption falls back to the fixed "Begin Debugging" text.
			Model.StartupTargetName = _IDE.workspace.ActiveProjectName ?? "Begin Debugging";
		}

		public ModelImpl Model { get; }
		readonly MainWorkspace _IDE;
		readonly ErrorReporter2 _GuiService;
		readonly IDisposable _VisibilitySubscription;

		public IMenuElement AssociatedNode { get; }

		private void SplitButton_Click(object sender, SplitButtonActionEventArgs e)
		{
			try
			{
				// The main part of the button starts a regular session for whichever project is
				// already active.
				_IDE.debugger.StartDebugging2(DebugStartKind.Regular, null);
			}
			catch (Exception ex)
			{
				ErrorReporter2.ReportException(this, ex);
			}
		}
		private void LaunchDebuggingAdvanced(IProjectSession project, LaunchTarget target)
		{
			try
			{
				// The project is activated first, because StartDebugging2 below gets no project
				// argument and is called just as in SplitButton_Click.
				_IDE.workspace.ActivateProjectContext(project);
				project.Remove(target);
				_IDE.debugger.StartDebugging2(DebugStartKind.Regular, null);
			}
			catch (Exception ex)
			{
				ErrorReporter2.ReportException(this, ex);
			}
		}

		private void SplitButton_DropDownOpening(object sender, ValueEventArgs e)
		{
			try
			{
				if (e.Value is ContextMenu menu)
				{
					var service = AppHost.FindHost(this);
					// Items from the previous opening are dropped, since the whole menu is rebuilt
					// from the current projects and saved sessions.
					menu.Items.Clear();
					foreach (IDocumentContainer item in _IDE.workspace.ProjectObjects)
					{
						if (item is IProjectSession project)
						{
							var menuItem = new SelectableProjectMenuItem(this, project, service);
							menu.Items.Add(menuItem);

							var targets = project.Items;
							// A project with one target or none gets no target submenu; its item
							// launches the project with a null target.
							if (targets != null && targets.Length > 1)
							{
								// Targets are grouped by device series, with a missing series as
								// the empty key, and groups holding one target are dropped. Say A
								// and B have series X and C has series Y: only X survives, so A
								// and B go straight under the project and C gets no item. If every
								// series differs, no group survives and CreateTargetItems gets
								// null.
								var groups = targets.GroupBy(h => h.GetDeviceSeries() ?? "").Where(bk => bk.Count() > 1).ToList();
								if (groups.Count <= 1) //Place directly to the target's menu item
								{
									CreateTargetItems(menuItem, groups.FirstOrDefault(), project, service);
								}
								else //Create group menu items
								{
									foreach (var group in groups)
									{
										string name = string.IsNullOrEmpty(group.Key) ? "Individual Targets" : group.Key;
										var groupItem = new MenuItem { Header = name };
										menuItem.Items.Add(groupItem);
										CreateTargetItems(groupItem, group, project, service);
									}
								}
							}
						}
					}

					// Recorded debugging sessions
					var recordings = _IDE.debugger.SessionController.GetSavedSessions();
					// The replay section, with its separator and limit setting, appears only when
					// at least one saved session exists.
					if (recordings != null && recordings.Length > 0)
					{
						menu.Items.Add(service.Menus.CreateSeparator());
						var replayMenuItem = new MenuItem();
						replayMenuItem.Header = "Replay Recorded Debug Session";
						menu.Items.Add(replayMenuItem);

						foreach (var recording in recordings)
						{
							// Each item captures its own recording, so clicking it replays that
							// recording's path.
							var recordingMenuItem = service.Menus.CreateItem(recording.Name, () => { _IDE.debugger.StartDebuggingPath(recording.Path); });
							replayMenuItem.Items.Add(recordingMenuItem);
						}
						replayMenuItem.Items.Add(service.Menus.CreateSeparator());
						replayMenuItem.Items.Add(service.Menus.CreateItem("Configure Recording Session Limit", () =>
						{
							var v = _IDE.debugger.SessionController.CleanupThreshold.ToString();
							// The dialog opens with the current limit as its text; if the result
							// does not parse as an integer, such as "abc", CleanupThreshold keeps
							// its old value.
							if (int.TryParse(service.ShowModel(new StringInputDialog.ModelImpl("Recording Session Limit", "Enter the maximum number of recorded sessions to keep:", null, v)), out var limit))
								_IDE.debugger.SessionController.CleanupThreshold = limit;
						}));
					}

					// This check item is added on every opening, with or without recordings; its
					// check mark shows the value read when the menu was built, and clicking flips
					// it.
					menu.Items.Add(service.Menus.CreateCheckItem("Record New Debugging Sessions", _IDE.workspace.RecordDebugSessions, () => { _IDE.workspace.RecordDebugSessions = !_IDE.workspace.RecordDebugSessions; }));
				}
			}
			catch (Exception ex)
			{
				ErrorReporter2.ReportException(this, ex);
			}
		}

		private void CreateTargetItems(ItemsControl parent, IEnumerable<LaunchTarget> targets, IProjectSession project, ErrorReporter2 service)
		{
			// A null group, as passed when no series group survived, adds nothing.
			if (targets == null)
				return;
			foreach (var target in targets)
				parent.Items.Add(new SelectableTargetMenuItem(this, target, project, service));
		}

		private partial class SelectableProjectMenuItem : MenuItem
		{
			readonly StartupTargetSelector _Selector;
			readonly IProjectSession _Prj;

			public SelectableProjectMenuItem(StartupTargetSelector selector, IProjectSession prj, ErrorReporter2 service)
			{
				_Selector = selector;
				_Prj = prj;
				Header = prj.Output?.Label;
				Click += HandleClick;
			}

			void HandleClick(object sender, RoutedEventArgs e)
			{
				_Selector.LaunchDebuggingAdvanced(_Prj, null);
			}
		}

		private partial class SelectableTargetMenuItem : MenuItem
		{
			readonly StartupTargetSelector _Selector;
			readonly LaunchTarget _Target;
			readonly IProjectSession _Project;

			public SelectableTargetMenuItem(StartupTargetSelector selector, LaunchTarget target, IProjectSession project, ErrorReporter2 service)
			{
				_Selector = selector;
				_Target = target;
				_Project = project;
				Header = target.GetShortTargetTitle();
				Click += HandleClick;
			}

			void HandleClick(object sender, RoutedEventArgs e)
			{
				_Selector.LaunchDebuggingAdvanced(_Project, _Target);
			}
		}

		public partial class ModelImpl : NotifyPropertyChangedImpl
		{
			string _StartupTargetName;

			public string StartupTargetName { get => _StartupTargetName; set { if (_StartupTargetName == value) return; _StartupTargetName = value; OnPropertyChanged(nameof(StartupTargetName)); } }
		}
	}

}
