/*
 * Code-behind for a regex editor control whose buttons and keys forward to the AI editing part of
 * a RegexTestingModel supplied through the Model dependency property. The buttons show or hide the
 * AI controls, start or cancel generation, step the selected node back or forward, and bind the
 * test-results tool window. Every handler reads Model at event time, so a model must be assigned
 * first. Any exception, including one caused by a null Model, is reported through ShowError.
 */
using Dravidor.ObjectSystem.Keyboard;
using Dravidor.GUI.Portable.Abstractions;
using DravidorDevTools.RegularExpressions;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObroVex.GUI.RegexEditor
{
	/// <summary>
	/// Interaction logic for StructuredRegexEditor.xaml
	/// </summary>

#pragma warning disable WPF0041 //Set mutable dependency properties using SetCurrentValue https://github.com/DotNetAnalyzers/WpfAnalyzers/issues/107
	public partial class StructuredRegexEditor : UserControl
	{
		public StructuredRegexEditor()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The default is null and no property flags are set, so every handler fails until a model
		/// is assigned.
		/// </summary>
		public static readonly DependencyPropertyBuilder<RegexTestingModel> ModelProperty = DependencyPropertyBuilder<RegexTestingModel>.Register<StructuredRegexEditor>(nameof(Model), null, PropertyFlags.None);

		public RegexTestingModel Model
		{
			get { return ModelProperty.GetValue(this); }
			set { ModelProperty.SetValue(this, value); }
		}

		private void CreateRegex_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.AIEditModel.AreAIControlsVisible = true;
			}
			catch(Exception ex)
			{
				this.ShowError(ex);
			}
		}

		private void StartAIEdit_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.AIEditModel.StartGeneration();
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
			}
		}

		private void AITextBox_KeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				// Converts the WPF key event to the portable key form so its modifiers can be
				// tested. Only Ctrl+Enter starts generation; plain Enter and every other key are
				// left for the text box, since the event is not marked handled.
				var nk = KeyEventConverter.ToKeyInfo(e);
				if (nk.HasModifier(PortableKeyModifiers.Control) && nk.Key == PortableKeyCode.Enter)
				{
					Model.AIEditModel.StartGeneration();
				}
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
			}
		}

		private void GoBack_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.AIEditModel.StepSelectedNode(true);
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
			}
		}

		private void GoForward_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.AIEditModel.StepSelectedNode(false);
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
			}
		}

		private void HideAIGUI_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.AIEditModel.AreAIControlsVisible = false;
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
			}
		}

		private void StopTask_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.AIEditModel.CancelTask();
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
			}
		}

		private void ShowTestMatches_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.BindToolWindow();
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
			}
		}
	}
}
