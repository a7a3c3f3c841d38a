using System;
using System.Collections.Generic;
using System.Windows;

/// <summary>
/// The theme objects of the WPF views (a class of brushes and sizes per kind of view, such as
/// WelcomeControlTheme): one current object per class, which a theme replaces when it is applied.
/// A view follows the current object of its class with MonitorTheme while it is loaded.
/// Until a theme sets one, the current object is the class's own defaults (new T()).
/// </summary>
public static class WpfThemeObjects
{
	static readonly Dictionary<Type, object> _Current = new Dictionary<Type, object>();

	/// <summary>Raised with the class whose object a theme replaced.</summary>
	public static event Action<Type> ThemeObjectChanged;

	public static T GetThemeObject<T>() where T : class, new()
	{
		lock (_Current)
		{
			if (!_Current.TryGetValue(typeof(T), out var obj))
				_Current[typeof(T)] = obj = new T();
			return (T)obj;
		}
	}

	/// <summary>Makes <paramref name="value"/> the current object of its class and tells the views.</summary>
	public static void SetThemeObject<T>(T value) where T : class
	{
		lock (_Current)
			_Current[typeof(T)] = value;
		ThemeObjectChanged?.Invoke(typeof(T));
	}

	/// <summary>
	/// Calls <paramref name="apply"/> with the current theme object of T now, and again each time
	/// a theme replaces it while <paramref name="element"/> is loaded; disposing the result stops
	/// it.
	/// </summary>
	public static IDisposable MonitorTheme<T>(this FrameworkElement element, Action<T> apply) where T : class, new()
	{
		var subscription = new Subscription<T>(element, apply);
		apply(GetThemeObject<T>());
		return subscription;
	}

	sealed class Subscription<T> : IDisposable where T : class, new()
	{
		FrameworkElement _Element;
		readonly Action<T> _Apply;

		public Subscription(FrameworkElement element, Action<T> apply)
		{
			_Element = element;
			_Apply = apply;
			element.Loaded += OnLoaded;
			element.Unloaded += OnUnloaded;
			if (element.IsLoaded)
				ThemeObjectChanged += OnChanged;
		}

		void OnLoaded(object sender, RoutedEventArgs e)
		{
			ThemeObjectChanged -= OnChanged;
			ThemeObjectChanged += OnChanged;
			// A theme applied while the view was not loaded is picked up now.
			_Apply(GetThemeObject<T>());
		}

		void OnUnloaded(object sender, RoutedEventArgs e) => ThemeObjectChanged -= OnChanged;

		void OnChanged(Type type)
		{
			var element = _Element;
			if (type != typeof(T) || element == null)
				return;
			if (element.Dispatcher.CheckAccess())
				_Apply(GetThemeObject<T>());
			else
				element.Dispatcher.BeginInvoke(new Action(() => OnChanged(type)));
		}

		public void Dispose()
		{
			ThemeObjectChanged -= OnChanged;
			if (_Element != null)
			{
				_Element.Loaded -= OnLoaded;
				_Element.Unloaded -= OnUnloaded;
				_Element = null;
			}
		}
	}
}
