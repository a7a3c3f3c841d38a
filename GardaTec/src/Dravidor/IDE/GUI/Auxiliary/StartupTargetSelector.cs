/*
 * A toolbar split button that starts debugging and lets the user pick which project and device
 * target to debug. Clicking the main part launches with the current startup settings. Opening the
 * drop-down rebuilds a context menu listing the workspace's projects, their targets grouped by
 * makefile group key, recorded sessions to replay and a recording toggle. Picking a project or
 * target makes it the startup project and active target before launching. The button label lives
 * in ModelImpl and is refreshed from workspace events only while the control is visible.
 */
using Dravidor.GUI.Portable.Controls.Basic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dravidor.GUI.Portable;
using Dravidor.IDE.Framework;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.Core.Tools;
using Dravidor.IDE.Models;
using Dravidor.IDE.Framework.Debugging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dravidor.IDE.GUI.Auxiliary
{
    public partial class StartupTargetSelector : UserControl, IToolbarControl
    {
        /// <summary>
        /// Bindable model for the button label; the setter raises change notification only when the
        /// value actually differs, so repeated refreshes with the same name cause no UI update.
        /// </summary>
        public class ModelImpl : NotifyPropertyChangedImpl
        {
            string _StartupTargetName;

            public string StartupTargetName
            {
                get => _StartupTargetName;
                set
                {
                    if (_StartupTargetName == value)
                        return;

                    _StartupTargetName = value;
                    OnPropertyChanged(nameof(StartupTargetName));
                }
            }
        }

        public ModelImpl Model { get; }

        private readonly App.IDEServices _IDE;
        private readonly GUIService _GuiService;
        /// <summary>
        /// Handle returned by MonitorVisibility, kept in a field so the visibility subscription
        /// stays referenced for the control's lifetime.
        /// </summary>
        private IDisposable _VisibilitySubscription;

        public StartupTargetSelector(App.IDEServices ide, IdeProChooser associatedNode, GUIService guiService)
        {
            _IDE = ide;
            AssociatedNode = associatedNode;
            _GuiService = guiService;
            // The model is assigned before InitializeComponent, so Model is already set while the
            // control's content is initialized.
            Model = new ModelImpl();
            InitializeComponent();

            // Each time the control becomes visible, the workspace handler is attached and the
            // label recomputed, which catches changes made while it was hidden. When it is hidden,
            // the handler is detached, so a hidden selector does no refresh work.
            _VisibilitySubscription = PortableSimpleControl.MonitorVisibility(this, visible =>
            {
                if (visible)
                {
                    _IDE.CurrentWorkspace.WorkspaceEvent += Workspace_WorkspaceEvent;
                    UpdateStartupTargetName();
                }
                else
                {
                    _IDE.CurrentWorkspace.WorkspaceEvent -= Workspace_WorkspaceEvent;
                }
            });
        }

        /// <summary>
        /// Only whole-workspace changes and workspace option changes refresh the label; every other
        /// workspace event is ignored.
        /// </summary>
        private void Workspace_WorkspaceEvent(Workspace sender, WorkspaceEvent e)
        {
            if (e is WorkspaceEvent.WorkspaceChangeEvent || e is WorkspaceEvent.WorkspaceOptionsChangeEvent)
            {
                UpdateStartupTargetName();
            }
        }

        private void UpdateStartupTargetName()
        {
            // When the workspace has no startup target name (null), the label falls back to "Begin
            // Debugging".
            Model.StartupTargetName = _IDE.CurrentWorkspace.CurrentStartupTargetName ?? "Begin Debugging";
        }

        public IdeProChooser AssociatedNode { get; }

        /// <summary>
        /// The main button launches with whatever startup project and target are already set.
        /// Exceptions are passed to ReportException instead of escaping the click handler.
        /// </summary>
        private void SplitButton_Click(object sender, SplitButtonClickEventArgs e)
        {
            try
            {
                _IDE.DebuggingService.LaunchDebuggingIfPossible(DebugStartKind.Regular);
            }
            catch (System.Exception ex)
            {
                GUIService.ReportException(this, ex);
            }
        }

        /// <summary>
        /// Shared by both menu item classes. The startup project is set first, then its active
        /// target, and only then is debugging launched, so the launch sees the new selection.
        /// Project items pass a null target, which is handed to SetActiveTarget as is.
        /// </summary>
        private void LaunchDebuggingAdvanced(VisualStudioProject prj, DeviceTarget target)
        {
            try
            {
                _IDE.CurrentWorkspace.SetStartupProject(prj);
                prj.SetActiveTarget(target);

                _IDE.DebuggingService.LaunchDebuggingIfPossible(DebugStartKind.Regular);
            }
            catch (System.Exception ex)
            {
                GUIService.ReportException(this, ex);
            }
        }

        /// <summary>
        /// The menu is cleared and rebuilt on every opening, so it reflects the current workspace
        /// items, targets and recordings. Only VisualStudioProject items are listed. Target entries
        /// appear only when a project has more than one active target; with exactly one, only the
        /// project entry is shown.
        /// </summary>
        private void SplitButton_DropDownOpening(object sender, SplitButtonDropDownEventArgs e)
        {
            try
            {
                if (e.Parameter is ContextMenu menu)
                {
                    var service = GUIService.Get(this);
                    menu.Items.Clear();
                    foreach(var item in _IDE.CurrentWorkspace.ResolvedItems)
                        if (item is VisualStudioProject prj)
                        {
                            var chooser = new SelectableProjectMenuItem(this, prj, service);
                            menu.Items.Add(chooser);

                            if (prj.ActiveTargets != null && prj.ActiveTargets.Length > 1)
                            {
                                // Null group keys become "" so ungrouped targets share one group.
                                // For example, A and B keyed "x" and C keyed "y" give groups "x"
                                // and "y".
                                var groupsOfTargets = prj.ActiveTargets.GroupBy(i => i.GetMakefileGroupKey() ?? "").ToList();
                                    
                                // With zero or one group, targets go straight under the
                                // project item. With zero, FirstOrDefault yields null and
                                // CreateTargetItems adds nothing.
                                if (groupsOfTargets.Count <= 1)
                                    CreateTargetItems(chooser, groupsOfTargets.FirstOrDefault(), prj, service);
                                else
                                {
                                    foreach (var grp in groupsOfTargets)
                                    {
                                        // An empty key, whether from a null or empty group key, is
                                        // labelled "Individual Targets". For example, keys "x" and
                                        // "" give submenus "x" and "Individual Targets".
                                        var grpKey = string.IsNullOrEmpty(grp.Key) ? "Individual Targets" : grp.Key;
                                        var subMenu = new MenuItem() { Header = grpKey };
                                        chooser.Items.Add(subMenu);
                                        CreateTargetItems(subMenu, grp, prj, service);
                                    }
                                }
                            }
                        }

                    // The replay section appears only when at least one recording exists. Each
                    // entry launches its recording's MISessionPath directly, without changing the
                    // startup project or target.
                    var replays = _IDE.DebuggingService._Recordings.ListPossibleRecordings();
                    if (replays != null && replays.Length > 0)
                    {
                        menu.Items.Add(service.MenuHelper.AddSeparator());
                        var sub = new MenuItem() { Header = "Replay Recorded Debug Session" };
                        menu.Items.Add(sub);
                        foreach (var recording in replays)
                        {
                            var item = service.MenuHelper.CreateMenuItem(recording.Title, () =>
                            {
                                _IDE.DebuggingService.LaunchCachedMISessionFile(recording.MISessionPath);
                            });
                            sub.Items.Add(item);
                        }
                        sub.Items.Add(service.MenuHelper.AddSeparator());
                        sub.Items.Add(service.MenuHelper.CreateMenuItem("Configure Recording Session Limit", () =>
                        {
                            var value = _IDE.DebuggingService._Recordings.MaxImportedSessions.ToString();
                            // The current limit is offered as the default answer. Input that does
                            // not parse as an integer leaves the limit unchanged: "10" sets 10,
                            // while "ten" keeps the old value.
                            if(int.TryParse(service.Dialogs.AskForString("Recording Session Limit", "Enter the maximum number of recorded sessions to keep:", value), out var newLimit))
                                _IDE.DebuggingService._Recordings.MaxImportedSessions = newLimit;
                        }));
                    }

                    // The check state is read from DoNotTouchProject2 when the menu is built, and
                    // clicking flips that flag. Because the menu is rebuilt on each opening, the
                    // check mark shows the flag's value at that moment.
                    menu.Items.Add(service.MenuHelper.CreateCheckableMenuItem("Record New Debugging Sessions", _IDE.CurrentWorkspace.DoNotTouchProject2, () =>
                    {
                        _IDE.CurrentWorkspace.DoNotTouchProject2 = !_IDE.CurrentWorkspace.DoNotTouchProject2;
                    }));
                }
            }
            catch (System.Exception ex)
            {
                GUIService.ReportException(this, ex);
            }
        }

        /// <summary>
        /// Menu entry for a whole project; clicking it makes the project the startup project and
        /// launches without choosing a specific target.
        /// </summary>
        private class SelectableProjectMenuItem : MenuItem
        {
            readonly StartupTargetSelector _Selector;
            VisualStudioProject _Prj;

            public SelectableProjectMenuItem(StartupTargetSelector selector, VisualStudioProject prj, GUIService gUIService)
            {
                _Selector = selector;
                _Prj = prj;
                Header = _Prj.Model.Name;
                Click += HandleClick;
            }

            private void HandleClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
            {
                _Selector.LaunchDebuggingAdvanced(_Prj, null);
                
            }
        }

        /// <summary>
        /// Adds one selectable target item per target onto the given menu or submenu. A null
        /// sequence adds nothing, which covers a project whose targets produced no groups.
        /// </summary>
        private void CreateTargetItems(ItemsControl onto, IEnumerable<DeviceTarget> targets, VisualStudioProject prj, GUIService gUIService)
        {
            if (targets == null)
                return;

            foreach (var t in targets)
                onto.Items.Add(new SelectableTargetMenuItem(this, t, prj, gUIService));
        }

        private class SelectableTargetMenuItem : MenuItem
        {
            private StartupTargetSelector _Selector;
            private DeviceTarget _Target;
            private readonly VisualStudioProject _Project;

            public SelectableTargetMenuItem(StartupTargetSelector selector, DeviceTarget target, VisualStudioProject prj, GUIService gUIService)
            {
                _Selector = selector;
                _Target = target;
                _Project = prj;
                Click += HandleClick;
                // The icon is looked up by the target's vendor name. If the service or its icon
                // provider is null, the null-conditional chain yields null and the item has no
                // icon.
                Icon = gUIService?.MenuIconProvider?.GetMenuIconForTargetVendor(target.GetVendorName()).ToGUISize();
                Header = target.GetShortTargetTitle();
            }

            private void HandleClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
            {
                // Passes both the owning project and this target, so the launch switches the
                // startup project and its active target together.
                _Selector.LaunchDebuggingAdvanced(_Project, _Target);
            }
        }
    }
}
