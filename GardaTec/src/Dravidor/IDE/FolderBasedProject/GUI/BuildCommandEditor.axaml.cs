/*
 * A user control that holds the model passed to its constructor; its click handler asks that model
 * to run in a terminal and shows any thrown exception as an error.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Utils;
using Dravidor.IDE.FolderBasedProject.Auxiliary;
using Dravidor.IO.Portable;
using System;

namespace Dravidor.IDE.FolderBasedProject.GUI
{
	public partial class BuildCommandEditor : UserControl
	{
		public BuildCommandEditor(BuildCommandEditorModel model)
		{
			InitializeComponent();
			Model = model;
		}

		public BuildCommandEditorModel Model { get; }

		void RunInTerminal_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.RunInTerminal();
			}
			catch (Exception ex)
			{
				// Catching here keeps a failed launch from escaping the click event.
				this.ShowError(ex);
			}
		}
	}
}
