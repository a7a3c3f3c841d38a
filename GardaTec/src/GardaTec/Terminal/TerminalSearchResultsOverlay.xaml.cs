/*
 * Shows a terminal search bar and turns its previous, next and close buttons into search commands.
 * Each button calls ModelImpl.RaiseCommand, which raises HandleCommand with the matching
 * CommandKind, and any exception from those handlers is shown through ErrorReporter2. The model
 * builds its own overlay control when it is created and exposes it as PresentableControl; Close
 * asks the host to remove it through RequestingClose.
 */
using Dravidor.Core.Tools;
using GardaTec.General;
using System;
using System.Windows.Controls;

namespace GardaTec.Terminal;

public partial class TerminalSearchResultsOverlay : UserControl
{
    public TerminalSearchResultsOverlay(ModelImpl model)
    {
        this.Model = model;
        this.InitializeComponent();
    }

    public ModelImpl Model { get; }

    private void Up_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            Model.RaiseCommand(SearchCommandArgs.CommandKind.FindPrevious);
        }
        catch (Exception ex)
        {
            ErrorReporter2.ReportExceptionToGUI(this, ex);
        }
    }

    private void Down_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            Model.RaiseCommand(SearchCommandArgs.CommandKind.FindNext);
        }
        catch (Exception ex)
        {
            ErrorReporter2.ReportExceptionToGUI(this, ex);
        }
    }

    private void Close_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            Model.RaiseCommand(SearchCommandArgs.CommandKind.Close);
        }
        catch (Exception ex)
        {
            ErrorReporter2.ReportExceptionToGUI(this, ex);
        }
    }

    public partial class ModelImpl : NotifyPropertyChangedImpl, IClosableOverlay
    {
        public ModelImpl()
        {
            // Each model builds one overlay control bound to itself; this is the instance
            // PresentableControl returns.
            _Control = new(this);
        }

        public object PresentableControl => _Control;

        public event ChangeEventHandler<IClosableOverlay> RequestingClose;

        public void OnIsDisplayedChanged(bool v)
        {
        }

        public void Close()
        {
            // Only requests closing; nothing happens when no handler is attached.
            RequestingClose?.Invoke(this, EventArgs.Empty);
        }

        public string NavigationText
        {
            get
            {
                return _NavigationText;
            }

            set
            {
                // Notifies on every assignment, even when the text is unchanged.
                _NavigationText = value;
                OnPropertyChanged(nameof(NavigationText));
            }
        }

        public event EventHandler<SearchCommandArgs> HandleCommand;

        public void RaiseCommand(SearchCommandArgs.CommandKind command)
        {
            // With no subscriber, the button press has no effect.
            HandleCommand?.Invoke(this, new(command));
        }
    }
}
