/*
 * Declares the contracts a modal dialog is built from. A dialog host sets up the window and its
 * bottom button bar and returns the content control, then turns the close arguments into a typed
 * result. Dialog buttons carry text and default/cancel roles, and the enabled variant raises
 * property-change notifications. Other members cover close requests, popup attachment with
 * keyboard preview, click handling, an active flag and width limits.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.ObjectSystem.Keyboard;

public interface IDialogHost<T>
{
    UserControl ConfigureWindowAndCreateControl(AppHost host, ModalContentWindow window, BottomButtonBar buttonBar);
    T CompleteOrThrow(CloseArgs args);
}

public interface IDialogButton
{
    string Text { get; }
    bool IsDefault { get; }
    bool IsCancel { get; }
}

public interface IEnabledDialogButton : IDialogButton, System.ComponentModel.INotifyPropertyChanged
{
    bool IsEnabled { get; }
}

public interface IHasDialog
{
    AppHost DialogContent { get; }
}

public interface ICloseRequestSource
{
    event EventHandler<CloseArgs> RequestClose;
}

public interface IWindowCloseNotifier
{
    event EventHandler CloseRequested;
}

public interface IPopupHost
{
    void AttachPopup(Popup popup);
    event EventHandler<PortableKeyEvent> PreviewPortableKeyboardEvent;
    Control Host { get; }
}

public interface IClickHandler
{
    void HandleClickOrThrow();
}

// In a namespace of its own: GardaTec has a global IActivatable of another shape.
namespace Dravidor.GUI.Portable.Dialogs
{
    public interface IActivatable
    {
        bool IsActive { get; }
    }
}

public interface IResizable
{
    double MinWidth { get; }
    double Width { get; set; }
}
