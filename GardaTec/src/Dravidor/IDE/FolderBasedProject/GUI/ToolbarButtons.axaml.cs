/*
 * Supplies the toolbar controls for a folder-based project, plus the button handler that edits the
 * project's filters through a modal dialog.
 */
using Dravidor.Core.FolderBasedProject;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.Core.Filtering;
using Dravidor.Core.Tools;
using Avalonia.Collections;
using Avalonia.Controls;
using Dravidor.GUI.Portable.Lists;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Dravidor.IDE.FolderBasedProject.GUI
{
	public partial class ToolbarButtons : UserControl, IAvaloniaGUIExtension
	{
		private ProjectReference _Project;
		private IGUIService _GUIService;

		public ToolbarButtons(ProjectReference project, IGUIService service)
		{
			_Project = project;
			_GUIService = service;

			InitializeComponent();

			// The array is taken before Clear so that the controls survive it. Removing them from
			// toolBar frees them to be given a new parent by whoever reads Controls.
			var oldControls = toolBar.Children.OfType<Avalonia.Controls.Control>().ToArray();
			Controls = oldControls;
			toolBar.Children.Clear();
		}

		public object[] Controls { get; }

		private void ConfigureFilters_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			try
			{
				var filters = _GUIService.ShowSelfSerializingDialog(new FilterEditor.FilterEditorModel(_Project.OverridenProjectMainFolder.FullPath, _Project.Filters));
				// A null result means the dialog was not applied, so the current filters stay in
				// place.
				if (filters != null)
					_Project.Filters = filters;
			}
			catch (Exception ex)
			{
				// A failure while building the dialog or storing the filters is shown to the user
				// rather than thrown out of the click handler.
				_GUIService.ShowExternalError(ex);
			}
		}
	}
}
