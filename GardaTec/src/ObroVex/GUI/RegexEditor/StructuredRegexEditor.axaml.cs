/*
 * Code-behind for a regex editor control whose buttons and key handler forward user actions to the
 * bound StructuredRegexEditorModel, mostly to its AIEditModel. Every handler reads Model when the
 * event fires, so the property must be set before the user interacts. Any exception, including one
 * from an unset Model, is caught and passed to ReportError rather than escaping the event handler.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Modelling;
using Dravidor.ObjectSystem.Keyboard;
using ObroVex.GUI.RegexEditor;
using DravidorDevTools.GUI.RegexEditor;






namespace ObroVex.GUI.RegexEditor;

public partial class StructuredRegexEditor : UserControl
{
	public StructuredRegexEditor()
	{
		InitializeComponent();
	}

    /// <summary>
    /// Registered with nameof(Model) so the styled property's name matches the CLR wrapper below,
    /// which lets XAML bind the model by that name.
    /// </summary>
    public static readonly StyledProperty<StructuredRegexEditorModel> ModelProperty = OctaneAvaloniaPropertyBuilder<StructuredRegexEditor, StructuredRegexEditorModel>.Create(nameof(Model));
    public StructuredRegexEditorModel Model { get => GetValue(ModelProperty); set => SetValue(ModelProperty, value); }

    private void CreateRegex_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Visibility is a model flag; HideAIGUI_Click clears the same flag.
            Model.AIEditModel.AreAIControlsVisible = true;
        }
        catch (Exception ex)
        {
            this.ReportError(ex);
        }
    }

    private void StartAIEdit_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
	        Model.AIEditModel.PerformAIEdits();
        }
        catch (Exception ex)
        {
	        this.ReportError(ex);
        }
    }

    private void AITextBox_KeyDown(object? sender, KeyEventArgs e)
    {
	    try
	    {
            var ki = e.ToPortableKeyInfo();
            // Ctrl+Enter in the AI text box runs the same edit call as the start button.
            if (ki.HasModifier(PortableKeyModifiers.Control) && ki.KeyCode == PortableKeyCode.Enter)
                Model.AIEditModel.PerformAIEdits();
	    }
	    catch (Exception ex)
	    {
		    this.ReportError(ex);
	    }
    }

    private void GoBack_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
	        // Passing true steps back through the history; GoForward_Click passes false.
	        Model.AIEditModel.TryStepHistory(true);
        }
        catch (Exception ex)
        {
	        this.ReportError(ex);
        }
    }

	private void GoForward_Click(object? sender, RoutedEventArgs e)
	{
		try
		{
			Model.AIEditModel.TryStepHistory(false);
		}
		catch (Exception ex)
		{
			this.ReportError(ex);
		}
	}

	private void HideAIGUI_Click(object? sender, RoutedEventArgs e)
	{
		try
		{
			Model.AIEditModel.AreAIControlsVisible = false;
		}
		catch (Exception ex)
		{
			this.ReportError(ex);
		}
	}

	private void StopTask_Click(object? sender, RoutedEventArgs e)
	{
		try
		{
			// The stop button calls the model's cancel method directly, on the UI thread like
			// every handler here.
			Model.AIEditModel.CancelExistingTaskAndWait();
		}
		catch (Exception ex)
		{
			this.ReportError(ex);
		}
	}

	private void ShowTestMatches_Click(object? sender, RoutedEventArgs e)
	{
		try
		{
			Model.GetTestLineMatches();
		}
		catch (Exception ex)
		{
			this.ReportError(ex);
		}
	}
}
