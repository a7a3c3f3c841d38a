using Avalonia.Controls.Primitives;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    /// <summary>
    /// Expander is fairly limited, so for the primitive case we'll roll out our own logic.
    /// </summary>
    public class SimpleExpander : ToggleButton
    {
        protected override System.Type StyleKeyOverride => typeof(Avalonia.Controls.Primitives.ToggleButton);
    }
}
