/*
 * Shows the build messages of the message source selected in the workspace, and sends the user's
 * actions from the message list to the editor, the build log or the output window. The nested
 * model listens for selection changes only while the control is visible. On each change it builds
 * a new view model over the selected source's log, along with that log's observable status. The
 * control copies that view model into the list whenever the model reports a change. Opening a
 * message tries the parsed file location first and falls back to the related build log entry.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using DravidorDevTools.Building;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.IDE.Interfaces.GUI;
using GardaTec.Build;

namespace Dravidor.IDE.GUI.ToolWindows.Building
{
	/// <summary>
	/// Interaction logic for ErrorListToolWindow.xaml
	/// </summary>
	public partial class ErrorListToolWindow : UserControl
	{
		public ModelImpl Model{get;}
		public ErrorListToolWindow(ToolWindowDescriptor site)
		{
			Model = new ModelImpl(site, this);
			InitializeComponent();
			// The message list shows the active build's messages (its Collection is no WPF
			// dependency property to bind).
			Model.PropertyChanged += (sender, e) =>
			{
				if (e.PropertyName == nameof(ModelImpl.ActiveCollection))
					messageList.Collection = Model.ActiveCollection;
			};
		}
		public class ModelImpl : ToolWindowPanel
		{
			readonly ToolWindowDescriptor _Site;
			readonly PreferenceStore<BuildMessageViewPreferences> _Preferences;

            public BuildMessageCollection LogCollection => _Site.Ide.core.WorkspaceCommands.MessageSourceList;

			private void LogCollection_SelectedMessageSourceChanged(object sender, EventArgs e)
			{
				var message = LogCollection.SelectedMessageSource;
                if(message !=null)
                {
                    // Each selection builds a fresh view model; the ActiveCollection setter
                    // disposes the one it replaces.
                    ActiveCollection = new BuildMessageViewModel(message.GetBuildLog(), _Preferences);
                    // The status stays null when the log is not a BuildLog2.
                    ActiveBuildStatus = (message.GetBuildLog() as BuildLog2)?.ObservableStatus;
                }
                else
                {
                    ActiveCollection = null;
                    ActiveBuildStatus = null;
                }
            }

            public ModelImpl(ToolWindowDescriptor site, ErrorListToolWindow owner) : base(site, site.GetNode("Errors"), owner, "Errors", ToolWindowIcons.Errors)
            {
				_Site = site;
				_Preferences = ((PreferenceProvider)site.Ide.core.PreferencesFile).GetPreferences<BuildMessageViewPreferences>();
				PortableSimpleControl.MonitorVisibility(owner, (isVisible) =>
				{
					if(isVisible)
					{
						LogCollection.SelectedMessageSourceChanged += LogCollection_SelectedMessageSourceChanged;
						// The handler is detached while hidden, so it is called once on becoming
						// visible to catch up on any selection change that was missed.
						LogCollection_SelectedMessageSourceChanged(null, null);
					}
					else
						LogCollection.SelectedMessageSourceChanged -= LogCollection_SelectedMessageSourceChanged;
				});
			}

			BuildMessageViewModel _ActiveCollection;
			public BuildMessageViewModel ActiveCollection
			{
				get => _ActiveCollection;
				private set
				{
					// Reassigning the current instance returns early, so the live view model is
					// not disposed. Setting null twice raises no second notification.
					if (value == _ActiveCollection)
						return;

					// The model owns each view model it holds and disposes the old one before
					// storing the new one.
					DisposeHelper.Dispose(ref _ActiveCollection);
					_ActiveCollection = value;
					OnPropertyChanged(nameof(ActiveCollection));
				}
			}

			ObservableBuildStatus _ActiveBuildStatus;
            public ObservableBuildStatus ActiveBuildStatus
            {
				get => _ActiveBuildStatus;
				private set
				{
					// Unlike ActiveCollection, there is no equality check, so every assignment
					// raises a notification.
					_ActiveBuildStatus = value;
					OnPropertyChanged(nameof(ActiveBuildStatus));
				}
            }
			internal void GoToMessage(BuildMessageListControl.MessageEventArgs e)
			{
				// With an invalid path, the build log is opened only when a related message
				// exists; otherwise nothing happens.
				if(e.Path.IsValid)
				{
					try
					{
                        _Site.Ide.Open(e.Path, e.Location.Line, e.Location.CharOffset);
					}
					catch
					{
						// Any exception from Open leads to asking the user, and a yes answer shows
						// the message's entry in the build log instead.
						if (_Site.Ide.Owner.Messages.Show(string.Format("Could not open '{0}'. The file path might have been parsed incorrectly.\nWould you like to view the original message produced by the build system?", e.Path),
								Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType.Question))
							GoToBuildLog(e.RelatedMessage);
                    }
				}
				else if (e.RelatedMessage != null)
					GoToBuildLog(e.RelatedMessage);
			}

			public void GoToBuildLog(BuildMessage3 msg)
			{
				try
				{
					// Nothing happens when no log source is selected, and handler exceptions are
					// reported rather than rethrown.
					LogCollection.SelectedLogSource?.HandleCommand(msg);
				}
				catch (Exception ex)
				{
					_Site.Ide.Owner.ReportException(ex);
				}
			}

			internal void OpenLogWindow()
			{
				_Site.Ide.toolWindows.OpenCommonToolWindow(CommonToolWindowType.Output, VisibilityMode.Visible);
			}

			/// <summary>
			/// Does nothing while no collection is active.
			/// </summary>
			public void SelectSpecificMessage(BuildMessage3 msg) => ActiveCollection?.SelectMessageFor(msg);
		}

		private void BuildMessageListControl_MessageOpened(object sender, BuildMessageListControl.MessageEventArgs e)
		{
            Model.GoToMessage(e);
		}

		private void BuildMessageListControl_GoToBuildLogRequested(object sender, BuildMessageListControl.MessageEventArgs e)
		{
			if (e.RelatedMessage != null)
				Model.GoToBuildLog(e.RelatedMessage);
		}

		private void OpenLogView_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.OpenLogWindow();
			}
			catch (Exception ex)
			{
				// A failure to open the output window is reported against this control instead of
				// propagating out of the click handler.
				ErrorReporter2.ReportError(this, ex);
			}
		}
	}
}
