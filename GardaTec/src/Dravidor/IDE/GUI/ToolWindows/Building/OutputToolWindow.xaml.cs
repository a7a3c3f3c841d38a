/*
 * A tool window that shows the build log of whichever message source is selected in the
 * workspace's message list. The control creates its model, hosts an AdvancedBuildLogPresenter
 * bound to the model's LogDocument, and forwards button clicks, keys and presenter requests to
 * model methods, reporting any exception instead of letting it escape. The model keeps the active
 * build in _Job, refreshing it from LogCollection only while the window is visible, and on top of
 * it offers text search, message navigation, build cancel, a colorization preference and shortcuts
 * into the errors, terminal and project settings windows. A nested command target lets the IDE's
 * Find command put focus in the search box.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using Dravidor.Core.Tools;
using DravidorDevTools.Building;
using Dravidor.Core;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;
using DravidorDevTools.Commands;
using DravidorDevTools.Parsing;
using DravidorDevTools.Editor.Coordinates;
using Dravidor.IDE.GUI;
using Dravidor.IDE.Interfaces.GUI;
using GardaTec;
using GardaTec.Terminal;
using Dravidor.ObjectSystem;
using GardaTec.Build;
using Dravidor.GUI.Portable.Dialogs;

namespace Dravidor.IDE.GUI.ToolWindows.Building
{
	/// <summary>
	/// Interaction logic for OutputToolWindow.xaml
	/// </summary>
	public partial class OutputToolWindow : UserControl
	{
		public ModelImpl Model{get;}
		public OutputToolWindow(ToolWindowDescriptor site)
		{
			// The model must exist first because the presenter below uses it as DataContext and
			// takes its token colors.
			Model=new ModelImpl(site,this);
			InitializeComponent();
			var log = new AdvancedBuildLogPresenter { DataContext = Model, TokenColors = Model.TokenColors };
			log.Bind(AdvancedBuildLogPresenter.DocumentProperty, new Avalonia.Data.Binding(nameof(ModelImpl.LogDocument)));
			log.ProcessUserRequest += AdvancedBuildLogPresenter_UserRequest;
			logHost.Control = log;

			// Visibility changes decide whether the model listens for changes of the selected
			// message source.
			PortableSimpleControl.MonitorVisibility(this,(isVisible) => Model.OnVisibilityUpdated(isVisible));
			KeyDown += new KeyEventHandler((_,e) =>
			{
				// The key is marked handled only when it matches a shortcut known to the model's
				// sink.
				e.Handled = Model.KeyboardShortcutSink.CheckNativeKeyboardInputMatch(KeyEventConverter.ToKeyInfo(e).ToShortcut());
			});
		}

		private void OpenStructuredView_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.OpenErrorsWindow();
			}
			catch (Exception ex)
			{
				this.ReportError(ex);
			}
		}

		private void BasicStatusPresenter_CancelClicked(object sender, EventArgs e)
		{
			try
			{
				Model.CancelBuild();
			}
			catch (Exception ex)
			{
				this.ReportError(ex);
			}
		}

		private void SearchForward_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.FindNext(false);
			}
			catch (Exception ex)
			{
				this.ReportError(ex);
			}
		}

		private void TextBox_KeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				if (e.Key == Key.Return)
				{
					Model.FindNext(false);
				}
				else if (e.Key == Key.Escape)
				{
					// Escape clears the query instead of searching.
					Model.SearchString = null;
				}

			}
			catch (Exception ex)
			{
				this.ReportError(ex);
			}
		}

		private void SearchBackward_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.FindNext(true);
			}
			catch (Exception ex)
			{
				this.ReportError(ex);
			}
		}

		/// <summary>
		/// Selecting all text on focus lets a new query replace the old one when typed.
		/// </summary>
		private void TextBox_GotFocus(object sender, RoutedEventArgs e)
		{
			(sender as TextBox)?.SelectAll();
		}

		private void OpenTerminal_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.OpenTerminal();
			}
			catch (Exception ex)
			{
				this.ReportError(ex);
			}
		}

		private void OpenSettings_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.OpenProjectSettings();
			}
			catch (Exception ex)
			{
				this.ReportError(ex);
			}
		}

		private void AdvancedBuildLogPresenter_UserRequest(object sender, ToolEventArgs e)
		{
			try
			{
				// Item requests open a source location; value requests open the errors window
				// visibly and select the given message; command requests run through
				// CustomActionRunner on the action's remote host in Alternate mode or in a
				// terminal in Default mode, and any other mode does nothing.
				if (e is ToolEventArgs.ItemEventArgs fileUpdate)
				{
					Model.GoToLocation(fileUpdate.Item);
				}
				else if (e is ToolEventArgs.ValueEventArgs generalError)
				{
					Model.OpenErrorsWindow().SelectSpecificMessage(generalError.Payload);
				}
				else if (e is ToolEventArgs.CommandEventArgs commandLineRequest)
				{
					if (commandLineRequest.Mode == ToolEventArgs.CommandMode.Alternate)
						CustomActionRunner.RunCommands(commandLineRequest.CommandAction, ((CustomActionWithSingleHost)commandLineRequest.CommandAction).RemoteHost, Model.DialogOwner);
					else if (commandLineRequest.Mode == ToolEventArgs.CommandMode.Default)
						Model.StartCommandInTerminal(commandLineRequest.CommandAction);
				}
			}
			catch (Exception ex)
			{
				this.ReportError(ex);
			}
		}

		private void PreviousError_Click(object sender, RoutedEventArgs e)
		{
			// The four navigation buttons pass their work as an action to ReportError, which
			// handles errors for them.
			this.ReportError(() => Model.NavigateMessage(NavigationDirection.PreviousError));
		}
		private void NextError_Click(object sender, RoutedEventArgs e)
		{
			this.ReportError(() => Model.NavigateMessage(NavigationDirection.NextError));
		}
		private void PreviousMessage_Click(object sender, RoutedEventArgs e)
		{
			this.ReportError(() => Model.NavigateMessage(NavigationDirection.PreviousMessage));
		}
		private void NextMessage_Click(object sender, RoutedEventArgs e)
		{
			this.ReportError(() => Model.NavigateMessage(NavigationDirection.NextMessage));
		}

		public partial class ModelImpl : ToolWindowPanel
		{
			public bool IsVisible{get;private set;}

			readonly ToolWindowDescriptor _Site;
			readonly OutputToolWindow _Control;
			readonly PreferenceStore<BuildMessageLogPreferences> _Preferences;
			readonly SearchCommandTarget _SearchTarget;
			/// <summary>
			/// The build whose log is shown; null when no source is selected or the selected
			/// source's active build is not a BuildOperation.
			/// </summary>
			BuildOperation _Job;
			string _SearchString;

			public KeyboardShortcutSink KeyboardShortcutSink { get; }

			/// <summary>The host that shows this window's dialogs and message boxes.</summary>
			public ErrorReporter2 DialogOwner => _Site.Ide.Owner;

			public ModelImpl(ToolWindowDescriptor site, OutputToolWindow control) : base(site, site.ResolveNode("Output"), control, "Output", ToolWindowIcons.Output)
			{
				_Control = control;
				_Site = site;
				_Preferences = ((PreferenceProvider)_Site.Ide.core.PreferencesFile).GetPreferences<BuildMessageLogPreferences>();
				// The sink is created on this window's node, which the KeyDown handler in the
				// control checks shortcuts against.
				KeyboardShortcutSink = SystematicNode.GetScope().CreateNativeKeyboardInputSink(this);
				_SearchTarget=new SearchCommandTarget(this);
                // Registering the target on the window's node is what lets Find reach
                // SearchCommandTarget.
                ErrorReporter.RegisterCommandTarget(SystematicNode, _SearchTarget, CommandFlags.None);
			}

			public BuildLogDocument LogDocument
			{
				get
				{
					return _Job?.TextDocument;
				}
			}

			/// <summary>
			/// False when no build is selected.
			/// </summary>
			public bool BuildSetupPending => _Job?.BuildSetupPending ?? false;

			public ObservableBuildStatus BuildStatus
			{
				get
				{
					return _Job?.Status;
				}
			}

			public TokenColorPalette TokenColors => _Site.Ide.tokenColorRegistry;

			public bool ColorizeLog
			{
				get
				{
					return _Preferences.Value.ColorizeLog;
				}
				set
				{
					// The value is saved as a preference and applied to the current log at once;
					// other logs pick it up when they become the selected source.
					_Preferences.MarkUnsaved().ColorizeLog = value;
					_Job?.TextDocument?.SetColorizationMode(value);
					OnPropertyChanged(nameof(ColorizeLog));
				}
			}

			public string SearchString
			{
				get => _SearchString;
				set
				{
                    _SearchString = value;
					OnPropertyChanged(nameof(SearchString));
				}
			}

			public BuildMessageCollection LogCollection => _Site.Ide.core.WorkspaceCommands.MessageSourceList;

            public void OnVisibilityUpdated(bool isVisible)
			{
				IsVisible = isVisible;
				if (isVisible)
				{
					// Changes are only followed while visible; the direct call with nulls catches
					// up on any selection made while the window was hidden.
					LogCollection.SelectedMessageSourceChanged += LogCollection_SelectedMessageSourceChanged;
					LogCollection_SelectedMessageSourceChanged(null, null);
				}
				else
					LogCollection.SelectedMessageSourceChanged -= LogCollection_SelectedMessageSourceChanged;
			}

			private void LogCollection_SelectedMessageSourceChanged(object sender, System.EventArgs e)
			{
				// The query is cleared because it belonged to the previous log.
				SearchString=null;
				_Job = LogCollection.SelectedMessageSource?.GetActiveBuild() as BuildOperation;
				_Job?.TextDocument?.SetColorizationMode(ColorizeLog);
				// All three properties derive from _Job, so each is raised after it changes.
				OnPropertyChanged(nameof(LogDocument));
				OnPropertyChanged(nameof(BuildSetupPending));
				OnPropertyChanged(nameof(BuildStatus));
			}
            public ErrorListToolWindow.ModelImpl OpenErrorsWindow()
			{
				return _Site.Ide.toolWindows.GetToolWindow<CommonToolWindowType, ErrorListToolWindow.ModelImpl>(CommonToolWindowType.Errors, VisibilityMode.Visible);
			}

			public void CancelBuild()
			{
				_Job.Cancel(false);
			}

			public void FindNext(bool backward)
			{
				var document=_Job?.TextDocument;
                var searchString=this.SearchString;
				// Without a log or a non-empty query there is nothing to search.
				if(document==null || string.IsNullOrEmpty(searchString))
					return;
				// When PerformSearch reports no match in the chosen direction, a warning names the
				// query.
				if(!document.Content.PerformSearch(searchString,backward,true))
					_Site.Ide.Owner.Messages.ShowMessage("Could not find any more occurrences of " + searchString, CommonMessageBoxImageType.Warning);
			}

			public void GoToMessage(BuildMessage3 selectedMessage)
			{
				// With no log loaded the request is ignored.
				var document=_Job?.TextDocument;

				if(document==null)
					return;
				document.GoToMessage(selectedMessage);
			}
			public void GoToLocation(SourceLocation reference)
			{
				// Opens the referenced file at the given line and character offset.
				_Site.Ide.Open(reference.File, reference.Position.Line, reference.Position.CharOffset);
			}

			public SmartTerminalToolWindow.ModelImpl OpenTerminal()
			{
				// Returns null if the common terminal window is not a SmartTerminalToolWindow
				// model.
				return _Site.Ide.toolWindows.GetPortableCommonWindow(TerminalMenuCommand.Terminal) as SmartTerminalToolWindow.ModelImpl;
			}

			public void OpenProjectSettings()
			{
				_Site.Ide.core.WorkspaceCommands.OpenProjectDocument(default(ProjectWorkspace.ActiveProjectInfo));
			}

			internal void NavigateMessage(NavigationDirection direction)
			{
				var document=_Job?.TextDocument;
				if (document == null)
					return;

                if (!document.NavigateMessage(direction))
				{
					// Direction decides the wording: e.g. a failed NextError shows "Reached the
					// end of the build log.", while PreviousMessage says "beginning".
					bool backward = direction == NavigationDirection.PreviousError || direction == NavigationDirection.PreviousMessage;
					_Site.Ide.Owner.Messages.ShowMessage("Reached the " + (backward ? "beginning" : "end") + " of the build log.", CommonMessageBoxImageType.Warning);
				}
			}

			internal void StartCommandInTerminal(CommandLineAction action)
			{
				// The action is turned into a portable process request and handed to the core's
				// LoadProject.
				_Site.Ide.core.LoadProject(action.ToPortableProcessRequest());
			}
            private partial class SearchCommandTarget : ISearchCommandTarget, ISystematicCommandTarget
            {
                readonly ModelImpl _ModelImpl;

                public SearchCommandTarget(ModelImpl model)
                {
                    _ModelImpl = model;
                }

                public void Find(CommandContext2 context, bool isHighlighted)
                {
                    // Find only moves focus to the search box; the search itself runs from Return
                    // or the arrow buttons.
                    _ModelImpl._Control.txtSearchText.Focus();
                }

                /// <summary>
                /// Has an empty body, so the next-match command changes nothing here.
                /// </summary>
                public void GoToNextMatch(CommandContext2 context, bool isHighlighted)
                {
                }
            }
        }
	}
}
