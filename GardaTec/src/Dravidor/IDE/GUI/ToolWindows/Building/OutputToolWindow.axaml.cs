/*
 * Hosts the build output pane, which shows the log of whichever build log source is selected in
 * the workspace's log collection. It also provides text search, error and message navigation,
 * build cancelling and shortcuts to the terminal, error list and project settings. The control's
 * event handlers only forward to the nested ModelImpl, which does the work. The model follows
 * selection changes only while the pane is visible, and it re-resolves the current job each time
 * the selection changes. Its document, status and setup properties are all derived from that job,
 * so each one is null or false when no source is selected.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.IDE.Interfaces.GUI;
using GardaTec.Build;
using GardaTec.Terminal;
using DravidorDevTools.Building;
using DravidorDevTools.Commands;
using DravidorDevTools.Parsing;

namespace Dravidor.IDE.GUI.ToolWindows.Building;

public partial class OutputToolWindow : UserControl
{
    public OutputToolWindow(ToolWindowSite Site)
    {
        // The model is created first, so Model is already set when InitializeComponent runs and
        // when the visibility and key handlers below dereference it.
        Model=new(Site, this);
        this.InitializeComponent();
        // Visibility changes drive the model's subscription to log-selection events, so a hidden
        // pane does not track the selection.
        PortableSimpleControl.MonitorVisibility(this, visible => Model.OnVisibilityUpdated(visible));
        Utility2.AddKeyDownHandler(this, (s, e) => 
        {
            // Handled is set from the shortcut sink's result, so key presses it does not recognise
            // keep routing to other handlers.
            e.Handled = Model.KeyboardShortcutSink.TryHandleKeyEvent(e.ToSysToolKey().ToKeyboardShortcut());
        });
    }

    public ModelImpl Model
    {
        get;
    }

    void OpenStructuredView_Click(object sender, RoutedEventArgs e)
    {
        // Each click handler shows a failure in a message box instead of letting the exception
        // escape the event handler.
        try
        {
            Model.OpenErrorsWindow();
        }
        catch(Exception ex)
        {
            this.ShowExceptionMessage(ex);
        }
    }

    void BasicStatusPresenter_CancelClicked(object sender, EventArgs e)
    {
        try
        {
            Model.CancelBuild();
        }
        catch (Exception ex)
        {
            this.ShowExceptionMessage(ex);
        }
    }

    void SearchForward_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Model.FindNext(false);
        }
        catch (Exception ex)
        {
            this.ShowExceptionMessage(ex);
        }
    }

    void TextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        try
        {
            // Enter searches forward from the text box, and Escape clears the query through the
            // model so the binding updates.
            if (e.Key == Key.Enter)
                Model.FindNext(false);
            else if (e.Key == Key.Escape)
                Model.SearchString = null;
        }
        catch (Exception ex)
        {
            this.ShowExceptionMessage(ex);
        }
    }

    void SearchBackward_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Model.FindNext(true);
        }
        catch (Exception ex)
        {
            this.ShowExceptionMessage(ex);
        }
    }

    void TextBox_GotFocus(object? sender, RoutedEventArgs e)
    {
        (sender as TextBox)?.SelectAll();
    }

    void OpenTerminal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Model.OpenTerminal();
        }
        catch(Exception ex)
        {
            this.ShowExceptionMessage(ex);
        }
    }

    void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Model.OpenProjectSettings();
        }
        catch (Exception ex)
        {
            this.ShowExceptionMessage(ex);
        }
    }

    void AdvancedBuildLogPresenter_UserRequest(object? sender, UserActionRequest e)
    {
        try
        {
            // The request is dispatched on its concrete subtype, and subtypes not listed here are
            // ignored.
            if (e is UserActionRequest.CodeNavigationRequest navRequest)
                Model.GoToLocation(navRequest.Location);
            else if (e is UserActionRequest.ErrorWindowActivation errActivation)
                Model.OpenErrorsWindow().SelectSpecificMessage(errActivation.Message);
            else if (e is UserActionRequest.ExecuteCustomAction custom)
            {
                // Local mode runs the commands directly against the action's single remote host,
                // and the cast throws if the action is not a CustomActionWithSingleHost; the catch
                // below shows that. UseActionDefaults hands the action to the workspace as a
                // process request, and any other mode does nothing.
                if (custom.ExecutionModeOverride == CustomActionExecutionMode.Local)
                    CustomActionRunner.RunCommands(custom.Action, ((CustomActionWithSingleHost)custom.Action).RemoteHost, this.GetHostWindow(false));
                else if (custom.ExecutionModeOverride == CustomActionExecutionMode.UseActionDefaults)
                    Model.StartCommandInTerminal(custom.Action);
            }
        }
        catch (Exception ex)
        {
            this.ShowExceptionMessage(ex);
        }
    }

    void PreviousError_Click(object sender, RoutedEventArgs e)
    {
        // Message navigation goes through HandleUIActionFreezes rather than the try/catch used by
        // the other handlers.
        this.HandleUIActionFreezes(() =>
        {
            Model.NavigateMessage(BuildMessageNavigationRequestType.PreviousError);
        });
    }

    void NextError_Click(object sender, RoutedEventArgs e)
    {
        this.HandleUIActionFreezes(() =>
        {
            Model.NavigateMessage(BuildMessageNavigationRequestType.NextError);
        });
    }

    void PreviousMessage_Click(object sender, RoutedEventArgs e)
    {
        this.HandleUIActionFreezes(() =>
        {
            Model.NavigateMessage(BuildMessageNavigationRequestType.PreviousMessageSegment);
        });
    }

    void NextMessage_Click(object sender, RoutedEventArgs e)
    {
        this.HandleUIActionFreezes(() =>
        {
            Model.NavigateMessage(BuildMessageNavigationRequestType.NextMessageSegment);
        });
    }

    /// <summary>
    /// Holds the pane's state: the persisted log preferences, the current search text and the build
    /// job of the selected log source.
    /// </summary>
    public class ModelImpl : ToolWindowModel
    {
        readonly PropertyBackedObject<BuildMessageLogPreferences> _Preferences;
        public readonly KeyboardShortcutTarget KeyboardShortcutSink;
        readonly SearchCommandTarget _SearchTarget;
        OutputToolWindow _Control;
        /// <summary>
        /// The current log source's build log storage, or null when nothing is selected; it is
        /// replaced on every selection change.
        /// </summary>
        Job _Job;
        string? _SearchString;
        ToolWindowSite _Site;

        public ModelImpl(ToolWindowSite site, OutputToolWindow control) : base(site, site.GetCaption("Output"), control, "Output", ToolWindowIcons.Output)
        {
            _Control = control;
            _Site = site;
            _Preferences = ((ISettingsStorageService)_Site.ActiveWorkspace.Core.SettingsStorage).GetPrefs<BuildMessageLogPreferences>();
            // Shortcuts forwarded from the control's key handler are resolved through this sink.
            KeyboardShortcutSink = this.SystematicNode.GetKeyboardShortcutManager().CreateKeyboardShortcutSink(this);
            _SearchTarget = new SearchCommandTarget(this);
            // Registering the search target as a child of this node makes the search commands
            // reach this pane.
            this.SystematicNode.AddAnonymousChild(_SearchTarget);
        }

        public bool IsVisible
        {
            get;
            private set;
        }

        public MessageLogDocument? LogDocument => _Job?.GetDocument();
        public bool BuildSetupPending => _Job?.IsSetupPending() == true;

        public ObservableBuildStatus? BuildStatus => _Job?.GetStatus();
        public TokenColorSet TokenColors => _Site.ActiveWorkspace.VSLikeTokenColors;

        public bool ColorizeLog
        {
            get => _Preferences.Value.ColorizeLog;
            set
            {
                // MarkUnsaved flags the preferences so the change is persisted, and the new mode
                // is applied to the open document at once.
                _Preferences.MarkUnsaved().ColorizeLog = value;
                _Job?.GetDocument()?.SetColoringMode(value);
                NotifyPropertyChanged(nameof(ColorizeLog));
            }
        }

        public string? SearchString
        {
            get => _SearchString;
            set
            {
                _SearchString = value;
                NotifyPropertyChanged(nameof(SearchString));
            }
        }

        public BuildStatusLogCollection LogCollection => _Site.ActiveWorkspace.Core.Controller.LogCollection;

        /// <summary>
        /// Subscribing only while visible keeps a hidden pane from reacting to selection changes.
        /// The direct call after subscribing catches up with any change made while the pane was
        /// hidden.
        /// </summary>
        public void OnVisibilityUpdated(bool visible)
        {
            IsVisible = visible;
            if (visible)
            {
                LogCollection.SelectedMessageSourceChanged += LogCollection_SelectedMessageSourceChanged;
                LogCollection_SelectedMessageSourceChanged(null, null);
            }
            else
                LogCollection.SelectedMessageSourceChanged -= LogCollection_SelectedMessageSourceChanged;
        }

        /// <summary>
        /// The search string is cleared because it belonged to the previous log. The job is then
        /// re-resolved, the coloring preference is reapplied to its document, and the three
        /// job-derived properties are announced.
        /// </summary>
        void LogCollection_SelectedMessageSourceChanged(object? sender, EventArgs? e)
        {
            SearchString = null;
            _Job = LogCollection.GetSelectedLogSource()?.GetCurrentBuildLogStorage();
            _Job?.GetDocument().SetColoringMode(ColorizeLog);
            NotifyPropertyChanged(nameof(LogDocument));
            NotifyPropertyChanged(nameof(BuildSetupPending));
            NotifyPropertyChanged(nameof(BuildStatus));
        }

        public ErrorListToolWindow.ModelImpl OpenErrorsWindow()
        {
            return _Site.ActiveWorkspace.ToolWindowManager.OpenToolWindow(CommonToolWindowType.Errors, WindowOpenMethod.LikeCommandWindow) as ErrorListToolWindow.ModelImpl;
        }

        public void CancelBuild()
        {
            _Job.StopAndWait(false);
        }

        public void FindNext(bool reverse)
        {
            var doc = _Job?.GetDocument();
            var txt = SearchString;
            // The search is a no-op when there is no log document or the query is null or empty.
            if (doc == null || string.IsNullOrEmpty(txt))
                return;
            // The warning is shown only when the finder reports that it found no further match in
            // the requested direction.
            if (!doc.GetFinder().TryFindMatchingText(txt, reverse, true))
                _Site.ActiveWorkspace.MainWindow.MessageService.ShowMessage($"Could not find any more occurrences of {txt}", CommonMessageBoxImageType.Warning);
        }

        public void GoToMessage(BuildMessageID msgID)
        {
            var doc = _Job?.GetDocument();
            // Without a document there is nothing to navigate, so the call returns silently.
            if (doc == null)
                return;
            doc.NavigateToMessage(msgID);
        }

        public void GoToLocation(SourceLocation loc)
        {
            // The location's file, line and character offset are passed along with a navigation
            // context built from the same location.
            _Site.ActiveWorkspace.GoToSource(loc.File, loc.Position.Line, loc.Position.CharOffset, new NavigationContextImpl(_Site.ActiveWorkspace, loc));
        }

        public SmartTerminalToolWindow.ModelImpl OpenTerminal()
        {
            return _Site.ActiveWorkspace.ToolWindowManager.ActivateOrOpenToolWindow(BuiltInToolWindowType.Terminal) as SmartTerminalToolWindow.ModelImpl;
        }

        public void OpenProjectSettings()
        {
            _Site.ActiveWorkspace.Core.Controller.ExecuteCommand(new HIDE.ShowProjectConfigurationCommand());
        }

        internal void NavigateMessage(BuildMessageNavigationRequestType type)
        {
            var doc = _Job?.GetDocument();
            if (doc == null)
                return;
            // NavigateToNextOrPreviousMessage returns false when it cannot move. The wording then
            // follows the request direction: NextError at the last error gives "Reached the end of
            // the build log.", and PreviousMessageSegment at the first segment gives "the
            // beginning".
            if (!doc.NavigateToNextOrPreviousMessage(type))
            {
                bool backwards = type == BuildMessageNavigationRequestType.PreviousError || type == BuildMessageNavigationRequestType.PreviousMessageSegment;
                _Control.GetHostWindow(false).MessageService.ShowMessage(new StandardExceptionMessage("Reached the " + (backwards ? "beginning" : "end") + " of the build log.", CommonMessageBoxButtons.OK, CommonMessageBoxImageType.Warning, null), null);
            }
        }

        internal void StartCommandInTerminal(CommandLineAction action)
        {
            // The action is converted to a portable process request and started by the workspace
            // core.
            _Site.ActiveWorkspace.Core.StartRequest(action.ToPortableProcessRequest(null));
        }

        /// <summary>
        /// Receives the search commands routed to this pane by the node registration in the
        /// constructor.
        /// </summary>
        class SearchCommandTarget : ISearchCommandTarget
        {
            private ModelImpl _ModelImpl;

            public SearchCommandTarget(ModelImpl modelImpl)
            {
                _ModelImpl = modelImpl;
            }

            public void Find(SearchSettings settings, bool backwards)
            {
                // Find only moves focus to the pane's search box, ignoring the settings and
                // direction; the search itself runs from that box's handlers.
                _ModelImpl._Control.txtSearchText.Focus();
            }

            public void GoToNextMatch(SearchSettings settings, bool backwards)
            {
            }
        }
    }
}
