using Dravidor.ObjectSystem.Keyboard;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using System;
using System.Collections.Generic;

public class PopupLayer : IPopupHost
{
    private readonly Grid _Grid;

    /// <summary>
    /// A null grid is accepted; AttachPopup then does nothing.
    /// </summary>
    public PopupLayer(Grid grid)
    {
        _Grid = grid;
    }

    public void AttachPopup(Popup popup)
    {
        //Work around bug in Avalonia: IsVisible will not be switched off automatically if we do not unparent the control.
        if (_Grid != null)
        {
            _Grid.Children.Add(popup);
            // Removing the popup from the grid when it closes is what makes IsVisible turn off, as
            // the note above says.
            popup.Closed += (o, e) => _Grid.Children.Remove(popup);
        }
    }

    public event EventHandler<PortableKeyEvent> PreviewPortableKeyboardEvent;
    public Control Host => _Grid;
}
