/*
 * Shows a DockableTab's content in a keyboard focus scope and keeps each tab tied to exactly one
 * presenter. Assigning Tab moves ownership: the tab's previous presenter clears its Content, and
 * this one becomes the tab's OwnerSlot. When keyboard focus enters, the tab group's active tab is
 * activated again.
 */
using Dravidor.GUI.Portable.Controls.RuleBased;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dravidor.DockingFramework.Internal
{
    class TabContentPresenter : RuleBasedContentControl, IReplaceable
    {
        public TabContentPresenter()
        {
            Focusable = false;
            FocusVisualStyle = null;
            // Its own focus scope, with Tab cycling inside rather than leaving.
            FocusManager.SetIsFocusScope(this, true);
            KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
        }

        public static readonly DependencyPropertyHandle<DockableTab> TabProperty = DependencyPropertyBuilder<DockableTab>.Register<TabContentPresenter>("Tab", null, PropertyFlags.None);
        public DockableTab Tab { get => TabProperty.GetValue(this); set => TabProperty.SetValue(this, value); }
        public bool AutoLoadTabContent { get; set; }
        public void OnReplacedWith(IReplaceable other)
        {
            // Reassigning a tab to the presenter that already owns it calls this with itself, so
            // its Content must stay.
            if (other == this)
                return;
            Content = null;
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (((PropertyChangeFilter)TabProperty).Matches(e.Property))
            {
                // Disown only if still the owner, so a tab already taken by another presenter is
                // not unlinked from it.
                if (e.OldValue is DockableTab d && d.OwnerSlot == this)
                    d.OwnerSlot = null;
                if (e.NewValue is DockableTab t)
                {
                    // The old presenter drops its Content, so the same control is not kept by two
                    // presenters.
                    t.OwnerSlot?.OnReplacedWith(this);
                    t.OwnerSlot = this;
                }
                if (AutoLoadTabContent)
                    Content = Tab?.Object?.Control;
            }
            else if(e.Property == IsKeyboardFocusWithinProperty && e.NewValue is bool kw && kw)
            {
                var tg = Tab?.Group;
                if (tg != null && tg.ActiveTab != null)
                    tg.ActivateTab(tg.ActiveTab, WindowAction.Open, VisibilityMode.Visible);
            }
        }

        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusWithinChanged(e);
            if (e.NewValue is bool kw && kw)
            {
                var tg = Tab?.Group;
                if (tg != null && tg.ActiveTab != null)
                    tg.ActivateTab(tg.ActiveTab, WindowAction.Open, VisibilityMode.Visible);
            }
        }

        protected override void OnPreviewMouseDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
            // Taking focus from outside sets IsKeyboardFocusWithin, which activates the group's
            // active tab.
            if (!IsKeyboardFocusWithin)
                Keyboard.Focus(this);
        }
    }
}
