using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Dravidor.GUI.Portable.Theming;

/// <summary>
/// Keyboard hooks and layout helpers shared by the portable controls. The "preview" handlers run
/// in the tunnelling phase, before the focused element sees the key.
/// </summary>
public static class KeyEventHooks
{
    public static double GetHeight(Control control) => control.Bounds.Height;

    public static double GetWidth(Control control) => control.Bounds.Width;

    public static void SetIsVisible(Control control, bool visible) => control.IsVisible = visible;

    public static void SetVisibility(Control control, bool visible) => control.IsVisible = visible;

    public static void AddKeyDownHandler(Interactive element, EventHandler<KeyEventArgs> handler)
        => element.AddHandler(InputElement.KeyDownEvent, handler);

    public static void AddKeyUpHandler(Interactive element, EventHandler<KeyEventArgs> handler)
        => element.AddHandler(InputElement.KeyUpEvent, handler);

    public static void AddPreviewKeyDownHandler(Interactive element, EventHandler<KeyEventArgs> handler)
        => element.AddHandler(InputElement.KeyDownEvent, handler, RoutingStrategies.Tunnel);

    public static void RemovePreviewKeyDownHandler(Interactive element, EventHandler<KeyEventArgs> handler)
        => element.RemoveHandler(InputElement.KeyDownEvent, handler);

    public static void SubscribePreviewKeyDown(Interactive element, EventHandler<KeyEventArgs> handler)
        => AddPreviewKeyDownHandler(element, handler);

    /// <summary>
    /// Hands the control the theme object of type <typeparamref name="T"/> of its host (the
    /// settings chunk named by the type's EditorCategory) once the host is known, and again each
    /// time a theme is applied. Disposing the result stops the updates.
    /// </summary>
    public static IDisposable Subscribe<T>(Control control, Action<T> onTheme) where T : class, new()
    {
        ThemeManager themes = null;
        void OnChanged() => onTheme(themes.GetThemeChunk<T>());
        VisibilityTracker.WhenHostAvailable(control, host =>
        {
            if (themes != null)
                return;
            themes = host.Themes;
            themes.ThemeApplied += OnChanged;
            OnChanged();
        });
        return new DisposableHelper(() =>
        {
            if (themes != null)
                themes.ThemeApplied -= OnChanged;
        });
    }

    /// <summary>A key handler on the window itself, so it sees keys whichever of its elements has focus.</summary>
    public static void AttachHandlerToRootElement(Control element, EventHandler<KeyEventArgs> handler)
        => AddPreviewKeyDownHandler((Interactive)TopLevel.GetTopLevel(element) ?? element, handler);
}
