using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dravidor.DockingFramework.Internal
{
	/// <summary>
	/// The strip of tab headers of one auto-hide side: it lists the tabs of its group, and clicking a
	/// header activates that tab, which slides its popup open.
	/// </summary>
	class DockTabListControl : ItemsControl
	{
		public static readonly DependencyPropertyBuilder<DockTabGroup> GroupProperty = DependencyPropertyBuilder<DockTabGroup>.Register<DockTabListControl>("Group", null, PropertyFlags.None);
		public DockTabGroup Group { get => GroupProperty.GetValue(this); set => GroupProperty.SetValue(this, value); }

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (GroupProperty.Matches(e.Property))
			{
				if (e.OldValue is DockTabGroup old)
					old.PropertyChanged -= Group_PropertyChanged;
				if (e.NewValue is DockTabGroup group)
					group.PropertyChanged += Group_PropertyChanged;
				ItemsSource = Group?.Tabs;
			}
		}

		void Group_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(DockTabGroup.Tabs))
				ItemsSource = Group?.Tabs;
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonUp(e);
			if ((e.OriginalSource as FrameworkElement)?.DataContext is DockableTab tab && tab.Group != null)
				tab.Group.ActivateTab(tab, WindowAction.Open, VisibilityMode.Visible);
		}
	}

	/// <summary>
	/// The header of an auto-hide popup, with the button that pins its side back into the layout.
	/// </summary>
	class DockAreaHeaderControl : DockPanel
	{
		public event EventHandler PinButtonClicked;

		public DockAreaHeaderControl()
		{
			var pin = new Button { Content = "Pin" };
			pin.Click += (s, e) => PinButtonClicked?.Invoke(this, EventArgs.Empty);
			SetDock(pin, System.Windows.Controls.Dock.Right);
			Children.Add(pin);
		}
	}
}
