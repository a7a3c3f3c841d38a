/*
 * A toolbar button for FLASH programming. Its nested model sets ShowButton when it is built and
 * again on some workspace state changes. Clicking it initializes the first plugin of the current
 * project, and any failure goes to the error reporter that was passed in.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Abstractions;
using DravidorDevTools;

namespace Dravidor.IDE.GUI.Auxiliary
{
	public partial class FLASHProgrammingToolButton : UserControl, IAssociatedNodeView
	{
		public FLASHProgrammingToolButtonModel Model { get; }
		readonly MainWorkspace _IDE;
		readonly ErrorReporter2 _GuiService;
		public FLASHProgrammingToolButton(MainWorkspace ide, IMenuElement associatedNode, ErrorReporter2 GuiService)
		{
			Model = new FLASHProgrammingToolButtonModel();
			_IDE = ide;
			AssociatedNode = associatedNode;
			_GuiService = GuiService;
			InitializeComponent();
			_IDE.workspace.StateChanged += Workspace_WorkspaceEvent;
			Model.UpdateState(_IDE);
		}

		private void Workspace_WorkspaceEvent(ProjectWorkspace sender, SelectionEventArgs e)
		{
			// Only empty-selection, path-changed and cleared events recompute visibility; other
			// event kinds leave ShowButton unchanged.
			if (e is SelectionEventArgs.EmptySelectionEventArgs || e is SelectionEventArgs.PathChangedEventArgs || e is SelectionEventArgs.ClearedEventArgs)
				Model.UpdateState(_IDE);
		}

		public IMenuElement AssociatedNode { get; }

		private void ProgramFLASH_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.ProgramFLASHMemory(_IDE);
			}
			catch (Exception ex)
			{
				this._GuiService.ReportException(ex);
			}
		}

		public partial class FLASHProgrammingToolButtonModel : NotifyPropertyChangedImpl
		{
			bool _ShowButton;

			public bool ShowButton { get => _ShowButton; set { _ShowButton = value; OnPropertyChanged(nameof(ShowButton)); } }

			public void UpdateState(MainWorkspace ide)
			{
				// Plugins are gathered from every project session, and a session whose Plugins is
				// null counts as having none, so SelectMany never gets a null sequence.
				var allProgrammingTools = ide.workspace.ProjectObjects.OfType<IProjectSession>().SelectMany(h => h.Plugins ?? System.Array.Empty<IPlugin>()).ToArray();
				ShowButton = !allProgrammingTools.IsNullOrEmpty();
			}

			internal void ProgramFLASHMemory(MainWorkspace mi)
			{
				var config = mi.workspace.GetCurrentProject(true).Project as IProjectSession;
				// Only the current project's first plugin is used, while visibility counts every
				// project, so a shown button can still reach the exception below.
				var tool = config?.Plugins?.FirstOrDefault();
				if (tool == null)
					throw new System.Exception("The startup project does not support FLASH programming");
				tool.Initialize();
			}
		}
	}
}
