/*
 * Exposes a TabGroup dependency property, registered once in the static constructor, and turns a
 * press on a row's border into activating the tab bound to that row, using the tab's own Group
 * rather than TabGroup.
 */
using Dravidor.DockingFramework;
using Dravidor.Core.Tools;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WPF = System.Windows;

namespace Dravidor.DockingFramework.Internal
{
    internal partial class DocumentListDropdown
    {
        static readonly DependencyPropertyBuilder<DockTabGroup> TabGroupProperty;

        static DocumentListDropdown()
        {
            // Registration runs once per type with a null default, so TabGroup reads null until it
            // is set.
            TabGroupProperty = DependencyPropertyBuilder<DockTabGroup>.Register<DocumentListDropdown>("TabGroup", null, PropertyFlags.None);
        }

        public DocumentListDropdown()
        {
            InitializeComponent();
        }

        public DockTabGroup TabGroup { get => TabGroupProperty.GetValue(this); set => TabGroupProperty.SetValue(this, value); }

        internal event EventHandler<TabEventArgs> Clicked;

        /// <summary>
        /// Only rows whose DataContext is a DockableTab respond. The tab is activated within its
        /// own group, and any exception from activation is swallowed.
        /// </summary>
        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var win = (sender as Border)?.DataContext as DockableTab;
            // A sender that is not a Border, or a row bound to something other than a DockableTab,
            // yields null here and the press does nothing.
            if (win != null)
            {
                try
                {
                    win.Group.ActivateTab(win, WindowAction.Minimize, VisibilityMode.Visible);
                }
                catch { }
            }
        }
    }
}
