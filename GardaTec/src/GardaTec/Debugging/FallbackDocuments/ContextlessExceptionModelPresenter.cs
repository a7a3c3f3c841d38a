/*
 * Hosts a contextless exception model whose two buttons send session commands to that model,
 * reporting any failure as non-fatal.
 */
namespace GardaTec.Debugging.FallbackDocuments
{
	/// <summary>
	/// Interaction logic for ContextlessExceptionModelPresenter.xaml
	/// </summary>
	public partial class ContextlessExceptionModelPresenter : System.Windows.Controls.UserControl
	{
		public ContextlessExceptionModelPresenter(ContextlessExceptionModel model)
		{
			Model = model;
			this.InitializeComponent();
		}

		public ContextlessExceptionModel Model { get; }

		/// <summary>
		/// The cast sits inside the try, so a model that is not an ICommandTarget is reported like
		/// any other failure.
		/// </summary>
		void RunCommand(SessionCommand cmd)
		{
			try { ((ICommandTarget)Model).RunSessionCommand(cmd); } catch (System.Exception ex) { ErrorReporter2.ReportNonFatalError(this, ex); }
		}

		void ViewSession_Click(object sender, System.Windows.RoutedEventArgs e) { RunCommand(SessionCommand.ViewFullDebugSessionSummary); }
		void StopDebugging_Click(object sender, System.Windows.RoutedEventArgs e) { RunCommand(SessionCommand.StopDebugging); }
	}
}
