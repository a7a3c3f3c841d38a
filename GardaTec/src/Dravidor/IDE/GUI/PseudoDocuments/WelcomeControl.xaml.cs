/*
 * Drives a start page that links recent workspaces and picks a ViewMode from the current workspace
 * state. The view model builds the link list at construction and again each time the control
 * becomes visible; while visible, it listens to the workspace StateChanged event and raises a
 * change for Mode, which is computed on each read rather than stored. Theme values are pushed in
 * through KeyboardHelper.Bind and announced as property changes. The buttons forward to
 * ideCommands with a new error context, and a clicked recent link opens its record through
 * WorkspaceLink.Go.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.IDE.Framework.Auxiliary;
using Dravidor.IDE.Interfaces;
using Dravidor.IDE.Interfaces.GUI;

namespace Dravidor.IDE.GUI.PseudoDocuments
{
    /// <summary>
    /// Interaction logic for WelcomeControl.xaml
    /// </summary>
    public partial class WelcomeControl : UserControl
    {
        MainController _IDE;

        public ViewModel Model { get; }

        /// <summary>
        /// The view model constructor reads _IDE.core.workspace straight away, so the controller
        /// passed here has to be non-null.
        /// </summary>
        public WelcomeControl(MainController _IDE = null)
        {
            // The view model takes _IDE as an argument, so it does not depend on the field below
            // being set yet.
            Model = new ViewModel(this, _IDE);
            this._IDE = _IDE;
            InitializeComponent();
            // The recent list and Mode are refreshed only while the page is visible, see
            // OnIsVisibleChanged.
            PortableSimpleControl.MonitorVisibility(this, Model.OnIsVisibleChanged);
        }

        public partial class ViewModel : NotifyPropertyChangedImpl
        {
            public enum ViewMode
            {
                NoWorkspace,
                EmptyWorkspace,
                HasProjects
            }

            readonly MainController _IDE;
            WelcomeControlTheme _Theme;
            WorkspaceLink[] _RecentWorkspaces;

            public ThemeManager Themes => _IDE.themeManager;
            public ILayoutSelector KeyboardLayouts => _IDE.core.Layouts;

            public WelcomeControlTheme Theme
            {
                get => _Theme;
                private set
                {
                    _Theme = value;
                    OnPropertyChanged("Theme");
                }
            }

            /// <summary>
            /// Never cached: the view sees a new value only when "Mode" is raised from
            /// Workspace_ProjectsChanged.
            /// </summary>
            public ViewMode Mode
            {
                get
                {
                    var ws = _IDE.core.workspace;
                    // Projects take priority; with none, a null workspace name means no workspace
                    // is open.
                    if (ws.HasProjects)
                        return ViewMode.HasProjects;
                    if (ws.WorkspaceName == null)
                        return ViewMode.NoWorkspace;
                    // Reached when a workspace has a name but no projects; once HasProjects turns
                    // true, the next read returns HasProjects instead.
                    return ViewMode.EmptyWorkspace;
                }
            }

            public ViewModel(WelcomeControl ctl, MainController _IDE)
            {
                this._IDE = _IDE;

                // Each theme pushed through the binding goes through the private setter, which
                // raises "Theme".
                KeyboardHelper.Bind<WelcomeControlTheme>(ctl, v => Theme = v);

                // Filled here so the list is populated even before the first visibility change
                // arrives.
                UpdateRecentWorkspaces();
            }

            public WorkspaceLink[] RecentWorkspaces
            {
                get => _RecentWorkspaces;
                // The whole array is replaced and announced, so the view rebinds the list instead
                // of watching element changes.
                private set
                {
                    _RecentWorkspaces = value;
                    OnPropertyChanged("RecentWorkspaces");
                }
            }

            /// <summary>
            /// Called from the constructor and on each show; with fewer than five records the array
            /// is just shorter, and with none it is empty.
            /// </summary>
            private void UpdateRecentWorkspaces()
            {
                // Only the five most recently loaded workspaces are linked on the page.
                RecentWorkspaces = _IDE.core.workspace.GetRecentWorkspaces().OrderByDescending(a => a.LastLoadTime).Take(5).Select(a => new WorkspaceLink(a)).ToArray();
            }

            public partial class WorkspaceLink : IFileTreeIconProvider
            {
                RecentWorkspaceList.WorkspaceRecord _Record;

                public FileTreeIcons Icon => FileTreeIcons.Workspace;

                public WorkspaceLink(RecentWorkspaceList.WorkspaceRecord rec)
                {
                    _Record = rec;
                }

                /// <summary>
                /// The path is returned so the link reads as its workspace path wherever the object
                /// is turned into text.
                /// </summary>
                public override string ToString() => _Record.Path;

                public void Go(MainController _IDE)
                {
                    // The second argument tells OpenSpecificWorkspace whether the path is a
                    // folder; a path that no longer exists does nothing.
                    if (System.IO.File.Exists(_Record.Path))
                        _IDE.ideCommands.OpenSpecificWorkspace(_Record.Path, false, false);
                    else if (System.IO.Directory.Exists(_Record.Path))
                        _IDE.ideCommands.OpenSpecificWorkspace(_Record.Path, true, false);
                }
            }

            /// <summary>
            /// The StateChanged handler is attached only while visible and detached when hidden, so
            /// a hidden page gets no updates.
            /// </summary>
            public void OnIsVisibleChanged(bool visible)
            {
                if (visible)
                {
                    UpdateRecentWorkspaces();
                    // Undone by the -= on hide, so the workspace does not hold this page's handler
                    // while it is hidden.
                    _IDE.core.workspace.StateChanged += Workspace_ProjectsChanged;
                    // Called directly so Mode is refreshed at once, not only on the next workspace
                    // change.
                    Workspace_ProjectsChanged(null, null);
                }
                else
                    _IDE.core.workspace.StateChanged -= Workspace_ProjectsChanged;
            }

            /// <summary>
            /// Both arguments are ignored, which is why the direct call above can pass null for
            /// them.
            /// </summary>
            private void Workspace_ProjectsChanged(ProjectWorkspace obj, SelectionEventArgs args)
            {
                OnPropertyChanged("Mode");
            }
        }

        private void OpenFolderAsWorkspace_Click(object sender, RoutedEventArgs e)
        {
            // No try here: the error context built from the core is handed to the command to
            // report its failures.
            _IDE.ideCommands.OpenFolderAsWorkspace(ErrorReporter.CreateContext(_IDE.core));
        }

        private void ShowRecentWorkspaces_Click(object sender, RoutedEventArgs e)
        {
            _IDE.ideCommands.OpenRecentWorkspace(ErrorReporter.CreateContext(_IDE.core));
        }

        private void OpenRecentWorkspace_Click(object sender, RoutedEventArgs e)
        {
            // The clicked HyperlinkButton's DataContext is expected to be a WorkspaceLink; if the
            // sender or context is anything else, the cast yields null, Go throws, and the catch
            // reports it.
            try
            {
                ((sender as HyperlinkButton)?.DataContext as ViewModel.WorkspaceLink).Go(_IDE);
            }
            catch (Exception ex)
            {
                this.ReportError(ex);
            }
        }

        private void AddExistingFolder_Click(object sender, RoutedEventArgs e)
        {
            _IDE.ideCommands.AddFolderToWorkspace(ErrorReporter.CreateContext(_IDE.core));
        }
    }
}
