using System;

/// <summary>
/// Layout, drawing and theme helpers for the IDE's views, WPF or Avalonia (the WPF counterpart of
/// Dravidor's KeyEventHooks, which serves Avalonia controls alone).
/// </summary>
public static class KeyboardHelper
{
	public static double GetActualHeight(System.Windows.FrameworkElement element) => element.ActualHeight;

	public static double GetActualWidth(System.Windows.FrameworkElement element) => element.ActualWidth;

	/// <summary>The height of a list item, to place a popup one item below it.</summary>
	public static double GetItemHeight(System.Windows.FrameworkElement item) => item.ActualHeight;

	/// <summary>
	/// The horizontal offset that moves a popup placed left of a list item to the left edge of the
	/// list (the item's indentation within the list, negated); 0 outside a list.
	/// </summary>
	public static double GetListOffset(System.Windows.FrameworkElement item)
	{
		System.Windows.DependencyObject parent = item;
		while (parent != null && !(parent is System.Windows.Controls.ItemsControl))
			parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
		if (!(parent is System.Windows.UIElement list))
			return 0;
		return -item.TranslatePoint(new System.Windows.Point(0, 0), list).X;
	}

	/// <summary>
	/// Calls <paramref name="onChanged"/> with true when the keyboard focus enters the WPF element
	/// (or one inside it) and with false when it leaves, until the result is disposed.
	/// </summary>
	public static IDisposable MonitorFocus(this System.Windows.UIElement element, Action<bool> onChanged)
	{
		System.Windows.DependencyPropertyChangedEventHandler handler = (s, e) => onChanged((bool)e.NewValue);
		element.IsKeyboardFocusWithinChanged += handler;
		return new DisposableHelper(() => element.IsKeyboardFocusWithinChanged -= handler);
	}

	/// <summary>
	/// Hands the WPF view the theme object of type <typeparamref name="T"/> now and each time a theme
	/// replaces it while the view is loaded (WpfThemeObjects.MonitorTheme).
	/// </summary>
	public static IDisposable Bind<T>(System.Windows.FrameworkElement view, Action<T> apply) where T : class, new() => view.MonitorTheme(apply);

	/// <summary>
	/// Hands the view the theme object of type <typeparamref name="T"/> (the settings chunk of the
	/// application's theme manager that the type names), now and again each time a theme is
	/// applied; disposing the result stops the updates. An Avalonia control gets it from the host of
	/// its window once it has one; a WPF view from the application's host.
	/// </summary>
	public static IDisposable SubscribeLightTheme<T>(object view, Action<T> onTheme) where T : class, new()
	{
		if (view is Avalonia.Controls.Control control)
			return KeyEventHooks.Subscribe(control, onTheme);

		var themes = AppHost.FindHost(null, true)?.Themes;
		if (themes == null)
			return new DisposableHelper(null);
		void OnChanged() => onTheme(themes.GetThemeChunk<T>());
		themes.ThemeApplied += OnChanged;
		OnChanged();
		return new DisposableHelper(() => themes.ThemeApplied -= OnChanged);
	}
}
