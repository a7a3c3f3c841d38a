/*
 * Lets the user edit a command line one argument per line. The model splits the incoming string
 * into tokens, puts one token per line in a plain text document, and wraps that document in an
 * editor document. On OK, it joins the edited lines back into one string with spaces, quoting
 * arguments where needed. The model also builds the dialog control, which keeps the service and
 * the model.
 */
using Avalonia.Controls;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using System.Linq;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.Core.Tools;
using DravidorDevTools.Workbench;
using DravidorDevTools.ExternalWorkbench;
using DravidorDevTools.Editor.Interfaces;
using GardaTec.Editor;

namespace GardaTec.Terminal;

public partial class CommandLineEditorDialog : UserControl
{
    readonly TerminalToolService _Service;

    private CommandLineEditorDialog(TerminalToolService service, ModelImpl model)
    {
        Model=model;
        _Service=service;
        InitializeComponent();
    }

    //I get the ModelImpl backing this dialog.

    public ModelImpl Model { get; }

    public class ModelImpl : NotifyPropertyChangedImpl, IDialogModelWithEditorCommands<string>
    {
        public ModelImpl(WorkbenchManager wm, string commandArgs)
        {
            var tokens = CommandLineTokenizer.SplitArguments(commandArgs);
            // Joining with newlines puts each argument on its own line, and CompleteOrThrow
            // reverses this by reading lines.
            _InnerDocument=new PlainTextDocument(string.Join("\n", tokens));
            CommandLineDocument=new CommandLineEditorDocument(wm, _InnerDocument);
        }
        public CommandLineEditorDocument CommandLineDocument { get; }
        PlainTextDocument _InnerDocument;

        public string CompleteOrThrow(DialogCompletionRequest request)
        {
            // Any button other than OK yields null instead of a command string.
            if(request.Button==CommonBarButton.OK)
            {
                var args=CommandLineDocument.CreateSnapshot().SplitLines(false);
                return string.Join(" ", args.Select(QuoteArgument));
            }
            else
                return null;
        }
        public UserControl ConfigureWindowAndCreateControl(TerminalToolService workbench, ModalContentWindow shownModalWindow, BottomButtonBar bottomButtons) => new CommandLineEditorDialog(workbench, this);

        private static string QuoteArgument(string arg)
        {
            // An argument without whitespace or a double quote passes through unchanged, and an
            // empty line stays an empty string.
            if(!arg.Any(char.IsWhiteSpace) && !arg.Contains('"'))
                return arg;
            // For example, say hi"x contains a space, so it becomes "say hi\"x": it is wrapped in
            // quotes and its inner quote is escaped.
            return "\"" + arg.Replace("\"", "\\\"") + "\"";
        }
    }
}
