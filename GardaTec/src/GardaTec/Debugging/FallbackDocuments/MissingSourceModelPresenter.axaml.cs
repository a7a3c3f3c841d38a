/*
 * Avalonia control that turns each button click into a command on the model it is given at
 * construction, catching any exception the model throws and reporting it through the control
 * instead of letting it leave the click handler.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace GardaTec.Debugging.FallbackDocuments
{
	public partial class MissingSourceModelPresenter : UserControl
	{
		public MissingSourceModelPresenter(MissingSourceModel model)
		{
			Model = model;
			// Model is assigned first, so it already holds the passed model while the markup
			// loads.
			InitializeComponent();
		}

		public MissingSourceModel Model { get; }

		void RunFallbackCommand(FallbackDocumentCommand cmd)
		{
			try
			{
				Model.RunCommand(cmd);
			}
			catch (Exception ex)
			{
				this.ReportException(ex);
			}
		}

		void RunDebuggerGUICommand(SolutionBasedDebuggerCommand cmd)
		{
			try
			{
				Model.RunDebuggerGUICommand(cmd);
			}
			catch (Exception ex)
			{
				this.ReportException(ex);
			}
		}

		void ContinueDebugging_Click(object sender, RoutedEventArgs e) => RunFallbackCommand(FallbackDocumentCommand.Continue);
		void StopDebugging_Click(object sender, RoutedEventArgs e) => RunFallbackCommand(FallbackDocumentCommand.Stop);
		void CallerFrame_Click(object sender, RoutedEventArgs e) => RunFallbackCommand(FallbackDocumentCommand.SwitchToCallerFrame);
		/// <summary>
		/// This is the only click that goes through the debugger GUI command path instead of the
		/// model's RunCommand.
		/// </summary>
		void ShowCallStack_Click(object sender, RoutedEventArgs e) => RunDebuggerGUICommand(SolutionBasedDebuggerCommand.ShowCallStack);
		void ShowDisassembly_Click(object sender, RoutedEventArgs e) => RunFallbackCommand(FallbackDocumentCommand.ShowDisassembly);
		void ViewSession_Click(object sender, RoutedEventArgs e) => RunFallbackCommand(FallbackDocumentCommand.ViewSessionLog);
	}
}
