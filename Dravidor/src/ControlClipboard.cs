/*
 * Wraps a control so its window's clipboard text can be read or written synchronously by blocking
 * on Avalonia's async clipboard calls. The static Try helpers catch every exception and return
 * false or null, including when the object is not a Control.
 */
using Avalonia.Controls;

public class ControlClipboard : WrapperBase
{
    Control control;

    public ControlClipboard(Control owner)
    {
        control = owner;
    }

    public static ControlClipboard FromObject(object obj)
    {
        if (obj is not Control c)
            return null;
        return new ControlClipboard(c);
    }

    public static bool TrySetText(object obj, string text)
    {
        try
        {
            var ctl = FromObject(obj);
            if (ctl != null)
            {
                ctl.Text = text;
                return true;
            }
        }
        catch
        {
        }
        return false;
    }

    public static string TryGetText(object obj)
    {
        try
        {
            var ctl = FromObject(obj);
            if (ctl != null)
                return ctl.Text;
        }
        catch
        {
        }
        return null;
    }

    public string Text
    {
        // GetTopLevel gives null for a control that is not attached to a window, so this throws
        // there; only the Try helpers absorb that.
        get => AppHost.BlockOnTask<string>(TopLevel.GetTopLevel(control).Clipboard.GetTextAsync());
        set => AppHost.BlockOnTask(TopLevel.GetTopLevel(control).Clipboard.SetTextAsync(value));
    }
}
