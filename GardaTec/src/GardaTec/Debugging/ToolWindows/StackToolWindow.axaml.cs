/*
 * The view for the stack-frames tool window holds the model and turns grid and context-menu
 * actions on the selected frame into navigation, to source, disassembly or the Locals, Autos and
 * Threads windows. After each grid layout pass it reports which frames are on screen back to the
 * model. Each action runs inside GUIExceptionHandler.Run, and the null-conditional calls make it
 * do nothing when no frame is selected.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Dravidor.Core;
using Dravidor.Core.Text;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Controls.ComboBoxes;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.GUI.Portable.Controls.NewIDE;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Dravidor.GUI.Portable.Controls.Specialized;
using Dravidor.GUI.Portable.Controls.Status;
using DravidorDevTools.Debugging;
using Avalonia.Threading;
using Dravidor.GUI.Portable.Controls.Text;

namespace GardaTec.Debugging.ToolWindows;

public partial class StackToolWindow : UserControl
{
    public ModelImpl Model { get; }
    
    public StackToolWindow(ModelImpl model)
    {
        Model = model;
        InitializeComponent();
    }
    
    /// <summary>
    /// A double-click navigates with the Temporary flag, while the Go To Source command uses
    /// Forced.
    /// </summary>
    void HyperGridBox_MouseDoubleClick(object? sender, TappedEventArgs e) => GUIExceptionHandler.Run(this, () => Model.SelectedFrame?.Frame?.GoToSource(GoToSourceFlags.Temporary));
    void GoToSource_Click(object? sender, RoutedEventArgs e) => GUIExceptionHandler.Run(this, () => Model.SelectedFrame?.Frame?.GoToSource(GoToSourceFlags.Forced));
    void GoToDisassembly_Click(object? sender, RoutedEventArgs e) => GUIExceptionHandler.Run(this, () => Model.SelectedFrame?.Frame?.GoToSource(GoToSourceFlags.Disassembly));
    /// <summary>
    /// The frame is navigated to first and the Locals window opened second, so the window opens
    /// after the frame switch.
    /// </summary>
    void ViewLocals_Click(object? sender, RoutedEventArgs e)
    {
        GUIExceptionHandler.Run(this, () =>
        {
            Model.SelectedFrame?.Frame?.GoToSource(GoToSourceFlags.Temporary);
            Model.GUI.OpenToolWindow(BundleDebugToolWindowType.Locals);
        });
    }

    void ViewAutos_Click(object? sender, RoutedEventArgs e)
    {
        GUIExceptionHandler.Run(this, () =>
        {
            Model.SelectedFrame?.Frame?.GoToSource(GoToSourceFlags.Temporary);
            Model.GUI.OpenToolWindow(BundleDebugToolWindowType.Autos);
        });
    }

    /// <summary>
    /// Non-wrapper items are dropped before the list is passed on. Any exception raised while
    /// reporting is discarded, so it never leaves the layout event.
    /// </summary>
    void HyperGridBox_LayoutPassCompleted(object sender, HyperListBox.LayoutPassCompletedEventArgs e)
    {
        try
        {
            Model.OnFramesPresented(((IEnumerable<object>)e.PresentedItems.EnsureNotNull()).OfType<YetAnotherCommandLineStackFrameWrapper>().ToArray());
        }
        catch
        {
        }
    }

    void ViewThreads_Click(object? sender, RoutedEventArgs e) => GUIExceptionHandler.Run(this, () => Model.GUI.OpenToolWindow(BundleDebugToolWindowType.Threads));
}
