using System;
using System.Windows;

/// <summary>
/// For the WPF views what PortableSimpleControl.MonitorVisibility does for the portable ones: the
/// callback hears whether the element is shown, once at once and then on every change, until the
/// returned handle is disposed.
/// </summary>
public static class WpfVisibilityExtensions
{
	public static IDisposable MonitorVisibility(this UIElement element, Action<bool> onChanged)
	{
		DependencyPropertyChangedEventHandler handler = (s, e) => onChanged((bool)e.NewValue);
		element.IsVisibleChanged += handler;
		onChanged(element.IsVisible);
		return new DisposeHelper(() => element.IsVisibleChanged -= handler);
	}
}

/// <summary>
/// PortableSimpleControl.MonitorVisibility (Dravidor, Avalonia controls) as the WPF views call it on
/// themselves: the same as MonitorVisibility above.
/// </summary>
public static class PortableSimpleControlWpfExtensions
{
	extension(Dravidor.GUI.Portable.Abstractions.PortableSimpleControl)
	{
		public static IDisposable MonitorVisibility(UIElement element, Action<bool> onChanged) => element.MonitorVisibility(onChanged);
	}
}
