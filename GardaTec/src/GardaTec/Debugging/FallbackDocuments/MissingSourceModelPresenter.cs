/*
 * Hosts a missing-source model whose buttons each send one command to it through ICommandTarget.
 * The call-stack button sends a debugger GUI command, and every other button sends a session
 * command. A failure in either path, including a failed cast, is reported as non-fatal and not
 * rethrown.
 */
namespace GardaTec.Debugging.FallbackDocuments
{
	/// <summary>
	/// Interaction logic for MissingSourceModelPresenter.xaml
	/// </summary>
	public partial class MissingSourceModelPresenter : System.Windows.Controls.UserControl
	{
		public MissingSourceModelPresenter(MissingSourceModel model)
		{
			Model = model;
			this.InitializeComponent();
		}

		public MissingSourceModel Model { get; }

		/// <summary>
		/// Shared by every button except the call-stack one.
		/// </summary>
		void RunFallbackCommand(SessionCommand cmd)
		{
			try { ((ICommandTarget)Model).RunSessionCommand(cmd); } catch (System.Exception ex) { ErrorReporter2.ReportNonFatalError(this, ex); }
		}

		/// <summary>
		/// Used only by ShowCallStack_Click.
		/// </summary>
		void RunDebuggerGUICommand(DebuggerGuiCommand cmd)
		{
			try { ((ICommandTarget)Model).RunDebuggerGuiCommand(cmd); } catch (System.Exception ex) { ErrorReporter2.ReportNonFatalError(this, ex); }
		}


		void ContinueDebugging_Click(object sender, System.Windows.RoutedEventArgs e) { RunFallbackCommand(SessionCommand.ContinueDebugging); }
		void StopDebugging_Click(object sender, System.Windows.RoutedEventArgs e) { RunFallbackCommand(SessionCommand.StopDebugging); }
		void CallerFrame_Click(object sender, System.Windows.RoutedEventArgs e) { RunFallbackCommand(SessionCommand.ViewCallerFrame); }
		/// <summary>
		/// This button goes through the debugger GUI path, not the session-command path.
		/// </summary>
		void ShowCallStack_Click(object sender, System.Windows.RoutedEventArgs e) { RunDebuggerGUICommand(DebuggerGuiCommand.ShowCallStack); }
		void ShowDisassembly_Click(object sender, System.Windows.RoutedEventArgs e) { RunFallbackCommand(SessionCommand.ViewDisassembly); }
		void ViewSession_Click(object sender, System.Windows.RoutedEventArgs e) { RunFallbackCommand(SessionCommand.ViewFullDebugSessionSummary); }
	}
}
