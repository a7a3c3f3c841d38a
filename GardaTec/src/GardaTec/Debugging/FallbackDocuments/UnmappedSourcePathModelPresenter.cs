/*
 * Hosts an unmapped-source model. Its buttons send unmapped-source commands, and a double-click in
 * the suggestions list opens the chosen match, with any failure reported as non-fatal.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GardaTec.Debugging.FallbackDocuments
{
	/// <summary>
	/// Interaction logic for UnmappedSourcePathModelPresenter.xaml
	/// </summary>
	public partial class UnmappedSourcePathModelPresenter : System.Windows.Controls.UserControl
	{
		public UnmappedSourcePathModelPresenter(UnmappedSourceModel model)
		{
			Model = model;
			this.InitializeComponent();
		}

		public UnmappedSourceModel Model { get; }
		/// <summary>
		/// Calls the model's own RunCommand directly, with no interface cast.
		/// </summary>
		void RunUnmappedCommand(UnmappedSourceCommand cmd)
		{
			try { Model.RunCommand(cmd); } catch (Exception ex) { ErrorReporter2.ReportNonFatalError(this, ex); }
		}
		void LocateManually_Click(object sender, RoutedEventArgs e) { RunUnmappedCommand(UnmappedSourceCommand.LocateManually); }
		void ConfigureMappings_Click(object sender, RoutedEventArgs e) { RunUnmappedCommand(UnmappedSourceCommand.ConfigureMappings); }
		void ShowDisassembly_Click(object sender, RoutedEventArgs e) { RunUnmappedCommand(UnmappedSourceCommand.ShowDisassembly); }

		/// <summary>
		/// Acts on the list's current selection, not on the item under the pointer. It does nothing
		/// unless the sender is a ListBox whose selected item is a SourceMatch.
		/// </summary>
		private void SuggestedMatches_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (sender is ListBox lb && lb.SelectedItem is SourceMatch selectedItem)
			{
				try
				{
					Model.ViewSuggestionInSourceCodeActivityLog(selectedItem);
				}
				catch (Exception ex)
				{
					ErrorReporter2.ReportNonFatalError(this, ex);
				}
			}
		}
	}
}
