/*
 * Lets the user edit a command line with one argument per line, then rebuilds it as a single
 * string. ModelImpl splits the incoming string into arguments, puts them in a text buffer one per
 * line, and wraps that buffer in an editor document. The dialog host calls
 * ConfigureWindowAndCreateControl to get the view and CompleteOrThrow to get the result.
 */
using System.Linq;
using Avalonia.Controls;
using Dravidor;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Interfaces;
using DravidorDevTools.Tools;

namespace GardaTec.Terminal
{
	public partial class CommandLineEditorDialog : UserControl
	{
		/// <summary>
		/// Private, so the view is made only by the model's ConfigureWindowAndCreateControl.
		/// </summary>
		private CommandLineEditorDialog(ErrorReporter2 services, ModelImpl model)
		{
			Model = model;
			_Service = services;
			InitializeComponent();
		}

		public ModelImpl Model { get; }
		readonly ErrorReporter2 _Service;

		public partial class ModelImpl : NotifyPropertyChangedImpl, IDialogModel<string>
		{
			public EditorDocument5 CommandLineDocument { get; }
			readonly TextBuffer _InnerDocument;

			public ModelImpl(IFocusAware solution, string arg)
			{
				var cmdline = Pluralizer.SplitArguments(arg);
				// Joining with newline characters gives each argument its own editor line.
				_InnerDocument = new TextBuffer(string.Join("\n", cmdline.ToArray()));
				CommandLineDocument = new EditorDocument5(solution, _InnerDocument, false, null, default);
			}

			/// <summary>
			/// OK rejoins the edited lines with single spaces, quoting an argument that holds a space
			/// or a quote. Any other button returns null, meaning cancel.
			/// </summary>
			public string CompleteOrThrow(DialogCloseArgs arg)
			{
				if (arg.Button == CommonBarButton.OK)
				{
					var lines = CommandLineDocument.Lines.Select(l => l.Text).Where(l => l.Length > 0);
					// For example, the lines run, my file and x"y plus a blank line give: run "my
					// file" "x\"y". Blank lines are dropped.
					return string.Join(" ", lines.Select(l => l.Any(char.IsWhiteSpace) || l.Contains('"') ? "\"" + l.Replace("\"", "\\\"") + "\"" : l));
				}
				return null;
			}

			public UserControl ConfigureWindowAndCreateControl(ErrorReporter2 services, ModalContentWindow mdlg, BottomButtonBar bbb)
			{
				// The window and button bar are not used here; the service is handed to the new
				// view.
				return new CommandLineEditorDialog(services, this);
			}
		}
	}
}
