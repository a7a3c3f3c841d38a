/*
 * Registers an attached boolean FillRemainingWidth that can be set and read on any Visual through
 * the two static accessors.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace Dravidor.GUI.Portable.AttachedProperties;

public class ToolBarProperties
{
    /// <summary>
    /// The value defaults to false, is not inherited by child visuals, and bindings to it default
    /// to one-time mode.
    /// </summary>
    public static readonly AttachedProperty<bool> FillRemainingWidthProperty = AvaloniaProperty.RegisterAttached<ToolBarProperties, Visual, bool>("FillRemainingWidth", false, false, BindingMode.OneTime);
    public static bool GetFillRemainingWidth(Visual l) => l.GetValue(FillRemainingWidthProperty);
    public static void SetFillRemainingWidth(Visual l, bool value) => l.SetValue(FillRemainingWidthProperty, value);
}
