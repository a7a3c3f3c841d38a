/*
 * Wraps an ArgumentHintSession in a user control: the constructor loads the markup, then keeps the
 * session in a read-only property.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Dravidor.Core.Text;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Dravidor.GUI.Portable.Controls.Specialized;

namespace Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls;

public partial class ArgumentHintPopupPresenter : UserControl
{
    public ArgumentHintPopupPresenter(ArgumentHintSession session)
    {
        InitializeComponent();
        // Set after InitializeComponent, so Session is still null while the markup loads.
        Session = session;
    }

    public ArgumentHintSession Session { get; }
}
