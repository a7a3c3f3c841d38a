/*
 * Presents an unmapped source path model as an Avalonia control, turning button clicks and list
 * taps into calls on that model. Any exception those calls throw is caught and shown with
 * PresentError instead of escaping the event handler.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Dravidor.Core.Tasks;
using Dravidor.GUI.Portable.Commands;
using Dravidor.GUI.Portable.Controls.RuleBased;
using GardaTec.Debugging.Locations;

namespace GardaTec.Debugging.FallbackDocuments
{
	public class UnmappedSourcePathModelPresenter : UserControl
	{
		public UnmappedSourcePathModelPresenter(UnmappedSourcePathModel model)
		{
			// Model is set before the XAML is loaded, so it already holds a value during loading.
			Model = model;
			InitializeComponent();
		}

		public UnmappedSourcePathModel Model { get; }

		/// <summary>
		/// Runs a command on the unmapped model and displays any exception that is thrown from it.
		/// </summary>
		/// <param name="command">The command to run.</param>
		void RunUnmappedCommand(UnmappedSourcePathModel.Commands command)
		{
			try
			{
				Model.RunCommand(command);
			}
			catch (Exception ex)
			{
				this.PresentError(ex);
			}
		}

		void LocateManually_Click(object? sender, RoutedEventArgs e) => RunUnmappedCommand(UnmappedSourcePathModel.Commands.LocateManually);

		void ConfigureMappings_Click(object? sender, RoutedEventArgs e) => RunUnmappedCommand(UnmappedSourcePathModel.Commands.Configure);

		void ShowDisassembly_Click(object? sender, RoutedEventArgs e) => RunUnmappedCommand(UnmappedSourcePathModel.Commands.ShowDisassembly);

		void SuggestedMatches_MouseDoubleClick(object? sender, TappedEventArgs e)
		{
			// Acts only when the sender is a ListBox whose selected item is a suggestion; any
			// other tap is ignored.
			if (sender is ListBox lb && lb.SelectedItem is UnmappedSourcePathSuggestion hyp)
			{
				try
				{
					Model.OpenDocumentFromSuggestedMatch(hyp);
				}
				catch (Exception ex)
				{
					this.PresentError(ex);
				}
			}
		}

		/// <summary>
		/// Passing false skips loading the XAML.
		/// </summary>
		public void InitializeComponent(bool loadXaml = true)
		{
		  if (loadXaml)
		  {
		    AvaloniaXamlLoader.Load(this);
		  }
		}
	}
}
