/*
 * Backs the workbench's welcome page. Its click handlers pass the workbench's file-system access
 * location to the open-file-system assistant to open a folder, a recent workspace, or add a
 * folder. The nested view model supplies the bound theme, the five most recently loaded workspaces
 * and a mode derived from the workspace state. Visibility drives the view model: becoming visible
 * refreshes the recent list and subscribes to project changes, and becoming hidden unsubscribes.
 */
using Dravidor.GUI.Portable.Abstractions;
using Avalonia.Controls;
using System.Linq;
using Dravidor.GUI.Portable;
using Avalonia;
using System;
using Dravidor.GUI.Portable.ImageSets;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Avalonia.Interactivity;
using Dravidor.GUI.Portable.Threading;
using Dravidor.IDE.Interfaces.GUI;
using Dravidor.IDE.Framework.Auxiliary;
using Dravidor.IDE.DocumentViewerFramework;
using Dravidor.Core.Tools;
using Dravidor.IDE.Framework.GUI;
using Dravidor.IDE.Framework.Workspace;
using Dravidor.IDE.Framework.ProjectTypes.MacroProcessing;
using Dravidor.IDE.Framework.ProjectTypes.Toolchains;
using Dravidor.IDE.Framework.ProjectTypes.Versions;
using Dravidor.IDE.Framework.ProjectTypes.Legacy.Raw;
using Dravidor.IDE.Framework.GUI.Controls.ChatGPT;
using Dravidor.IDE.Framework.ProjectTypes.Toolchains.BuiltInToolchainSuppliers;
using Dravidor.Core.Extensions;
using Dravidor.DevTools.GUI;
using System.IO;

namespace Dravidor.IDE.GUI.PseudoDocuments
{
    public partial class WelcomeControl : UserControl
    {
        readonly WorkbenchForm _IDE;

        public WelcomeControl.ViewModel Model { get; }

        /// <summary>
        /// Model is created before InitializeComponent so that bindings set up by the markup
        /// already find it. MonitorVisibility then forwards each visibility change to the view
        /// model.
        /// </summary>
        public WelcomeControl(WorkbenchForm ide = null)
        {
            Model = new ViewModel(this, ide);
            _IDE = ide;
            InitializeComponent();

            this.MonitorVisibility(Model.OnIsVisibleChanged);
        }

        private void OpenFolderAsWorkspace_Click(object sender, RoutedEventArgs e)
        {
            _IDE.OpenFileSystemAssistant.OpenFolderAsWorkspace(_IDE.GetFileSystemAccessLocation());
        }

        private void ShowRecentWorkspaces_Click(object sender, RoutedEventArgs e)
        {
            _IDE.OpenFileSystemAssistant.OpenRecentWorkspace(_IDE.GetFileSystemAccessLocation());
        }

        private void OpenRecentWorkspace_Click(object sender, RoutedEventArgs e)
        {
            // The link comes from the button's context object, so a sender that is not a
            // HyperlinkButton or carries no link does nothing. Failures while opening are passed
            // to the exception manager instead of leaving the click handler.
            try
            {
                (sender as HyperlinkButton)?.GetContextObject<ViewModel.WorkspaceLink>()?.Go((WorkbenchForm)_IDE);
            }
            catch (Exception ex)
            {
                _IDE.ExceptionManager.ProcessException(ex);
            }
        }

        private void AddExistingFolder_Click(object sender, RoutedEventArgs e)
        {
            _IDE.OpenFileSystemAssistant.AddFolderToWorkspace(_IDE.GetFileSystemAccessLocation());
        }

        public class ViewModel : NotifyPropertyChangedImpl
        {
            WorkbenchForm _IDE;
            Dravidor.IDE.GUI.WelcomeControlTheme _Theme;
            WorkspaceLink[] _RecentWorkspaces;

            public IThemeManager Themes => _IDE.Themes;
            public IKeyboardLayoutManager KeyboardLayouts => _IDE.KeyboardLayoutManager;

            public Dravidor.IDE.GUI.WelcomeControlTheme Theme
            {
                get => _Theme;
                private set
                {
                    _Theme = value;
                    OnPropertyChanged(nameof(Theme));
                }
            }

            /// <summary>
            /// Projects take precedence over the file name. A saved workspace with zero projects
            /// gives EmptyWorkspace, and a workspace with no file name and no projects gives
            /// NoWorkspace. Mode has no setter, so its changes are announced from
            /// Workspace_ProjectsChanged.
            /// </summary>
            public ViewMode Mode
            {
                get
                {
                    var ws = _IDE.Workspace;
                    if (ws.HasProjects)
                        return ViewMode.HasProjects;
                    else if (ws.FileName == null)
                        return ViewMode.NoWorkspace;
                    else
                        return ViewMode.EmptyWorkspace;
                }
            }

            public ViewModel(WelcomeControl parent, WorkbenchForm ide)
            {
                _IDE = ide;
                // Each theme the parent reports is stored through the Theme setter, which raises
                // PropertyChanged for bindings.
                parent.MonitorTheme<Dravidor.IDE.GUI.WelcomeControlTheme>(t => Theme = t);
                UpdateRecentWorkspaces();
            }

            public WorkspaceLink[] RecentWorkspaces
            {
                get => _RecentWorkspaces;
                private set
                {
                    _RecentWorkspaces = value;
                    OnPropertyChanged(nameof(RecentWorkspaces));
                }
            }

            private void UpdateRecentWorkspaces()
            {
                // Records are sorted newest first by LastLoadTime and cut to five. For example,
                // eight records give the five most recently loaded, three give all three, and none
                // gives an empty array.
                RecentWorkspaces = _IDE.Workspace.GetRecentWorkspaces().OrderByDescending(a => a.LastLoadTime).Take(5).Select(a => new WorkspaceLink(a)).ToArray();
            }

            public class WorkspaceLink : IconItem
            {
                RecentWorkspaceList.WorkspaceRecord _Record;
                public FileTreeIcons Icon => FileTreeIcons.Workspace;

                public WorkspaceLink(RecentWorkspaceList.WorkspaceRecord record)
                {
                    _Record = record;
                }

                /// <summary>
                /// The record's path is the text shown for the link.
                /// </summary>
                public override string ToString()
                {
                    return _Record.Path;
                }

                /// <summary>
                /// An existing file opens as a workspace file. An existing directory opens with the
                /// start page forced. A path that no longer exists is ignored without error.
                /// </summary>
                public void Go(WorkbenchForm iDE)
                {
                    if(File.Exists(_Record.Path))
                        iDE.OpenFileSystemAssistant.OpenSpecificWorkspace(_Record.Path);
                    else if(Directory.Exists(_Record.Path))
                        iDE.OpenFileSystemAssistant.OpenSpecificWorkspace(_Record.Path, forceShowStartPage:true);

                }
            }

            public enum ViewMode
            {
                NoWorkspace,
                EmptyWorkspace,
                HasProjects
            }

            /// <summary>
            /// On becoming visible, the handler is also invoked once by hand, because the workspace
            /// may have changed while the page was hidden. This raises a Mode change without
            /// waiting for the next event.
            /// </summary>
            public void OnIsVisibleChanged(bool newValue)
            {
                if (newValue)
                {
                    UpdateRecentWorkspaces();
                    _IDE.Workspace.ProjectsChanged += Workspace_ProjectsChanged;
                    Workspace_ProjectsChanged(null, null);
                }
                else
                    _IDE.Workspace.ProjectsChanged -= Workspace_ProjectsChanged;
            }

            /// <summary>
            /// Both arguments are ignored, which is why the direct call with two nulls above is
            /// valid.
            /// </summary>
            private void Workspace_ProjectsChanged(WorkspaceManager sender, ProjectsChangedEventArgs e)
            {
                OnPropertyChanged(nameof(Mode));
            }
        }
    }
}
