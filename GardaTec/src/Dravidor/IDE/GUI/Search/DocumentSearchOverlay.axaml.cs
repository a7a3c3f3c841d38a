/*
 * Code-behind for a find/replace overlay that forwards input to the view model passed in at
 * construction. Button clicks and Escape/Enter in the text boxes call model methods, and each
 * handler reports exceptions through SendToUI instead of letting them escape. While the control is
 * visible it holds a keyboard shortcut sink from the model's node, and preview key presses are
 * offered to that sink. The model also gets a callback that focuses the search or replace box.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System;
using Dravidor.GUI.Portable.Abstractions;

namespace Dravidor.IDE.GUI.Search;

/// <summary>
/// Interaction logic for DocumentSearchOverlay.xaml
/// </summary>
public partial class DocumentSearchOverlay : UserControl
{
    /// <summary>
    /// Set only while the overlay is visible and null otherwise, in which case PreviewKeyDown marks
    /// nothing handled.
    /// </summary>
    IServiceSink _KeyboardShortcutSink;
    public DocumentSearchOverlay(DocumentSearchOverlayViewModel vm)
    {
        Model = vm;

        InitializeComponent();

        PortableSimpleControl.MonitorVisibility(this, e =>
        {
            // Any earlier registration is disposed on every visibility change, so at most one sink
            // exists; a new one is requested only when the flag is true, and the field stays null
            // if the node or its services are null.
            DisposeHelper.Dispose(ref _KeyboardShortcutSink);
            if (e)
                _KeyboardShortcutSink = ((KnownCommandSink)Model.SystematicNode)?.GetServices()?.AddInteractiveKeyInput(this);
        });

        PortableKeyboardEvents.AddPreviewKeyDownHandler(this, PreviewKeyDown);

        vm.FocusSearchTextBoxCallback = () =>
        {
            if (Model.IsReplacing)
                txtReplace.Focus();
            else
                txtSearch.Focus();
            // Always reports success once focus has been requested.
            return true;
        };
    }

    private void PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The key is converted to its global form; the event counts as handled only when the sink
        // returns true.
        e.Handled = _KeyboardShortcutSink?.SendKeyEvent(e.AsKeyEvent().AsGlobalForm()) ?? false;
    }

    public DocumentSearchOverlayViewModel Model { get; }

    private void txtSearch_KeyDown(object sender, KeyEventArgs e)
    {
        try
        {
            if (e.Key == Key.Escape)
            {
                // Marked handled before Close, so Escape stays consumed even if Close throws.
                e.Handled = true;
                Model.Close();
            }
            else if (e.Key == Key.Enter)
            {
                // Enter relies on OnGoToMatch's default argument, while the buttons below pass the
                // flag explicitly.
                Model.OnGoToMatch();
            }
        }
        catch (Exception ex)
        {
            ex.SendToUI(this);
        }
    }
    private void Clear_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            Model.SearchText = null;
        }
        catch (Exception ex)
        {
            ex.SendToUI(this);
        }
    }

    private void Cancel_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            Model.Close();
        }
        catch (Exception ex)
        {
            ex.SendToUI(this);
        }
    }

    private void ToggleSearchReplace_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            Model.IsReplacing = !Model.IsReplacing;
        }
        catch (Exception ex)
        {
            ex.SendToUI(this);
        }
    }

    private void GoToNextMatch_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            // Passing false here and true in GoToPreviousMatch_Click is the only difference
            // between the two buttons.
            Model.OnGoToMatch(false);
        }
        catch (Exception ex)
        {
            ex.SendToUI(this);
        }
    }

    private void GoToPreviousMatch_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            Model.OnGoToMatch(true);
        }
        catch (Exception ex)
        {
            ex.SendToUI(this);
        }
    }

    private void txtReplace_KeyDown(object sender, KeyEventArgs e)
    {
        try
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Model.Close();
            }
            else if (e.Key == Key.Enter)
            {
                // In the replace box Enter replaces a single match instead of moving to one.
                Model.OnReplaceSingle();
            }
        }
        catch (Exception ex)
        {
            ex.SendToUI(this);
        }
    }

	private void ClearReplace_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		try
		{
			Model.ReplaceText = null;
		}
		catch (Exception ex)
		{
			ex.SendToUI(this);
		}
	}

	private void txt_GotFocus(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // SelectAll is queued at Input priority rather than called directly, so it runs after the
        // current focus event has finished.
        if (sender is TextBox tb)
            PortableDispatcher.UIDispatcher.BeginInvoke(new Action(tb.SelectAll), DispatcherPriority.Input);
    }

    private void ReplaceOne_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            Model.OnReplaceSingle();
        }
        catch (Exception ex)
        {
            ex.SendToUI(this);
        }
    }

    private void FindOrReplaceAll_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		try
		{
            Model.OnFindOrReplaceAll();
		}
		catch (Exception ex)
		{
			ex.SendToUI(this);
		}
	}

    private void lstMode_KeyDown(object sender, KeyEventArgs e)
    {
		try
		{
			// Only Enter commits the scope choice; other keys are left to the list.
			if (e.Key == Key.Enter)
                Model.OnSearchScopeSelected();
		}
		catch (Exception ex)
		{
			ex.SendToUI(this);
		}
	}
}
