/*
 * A user control that exposes a bindable array of shortlisted model wrappers and a bindable
 * selected model, keeps one filter object per instance, and turns a click into its own
 * ConfigureModels event for a host to handle.
 */
using Avalonia.Controls;
using Avalonia.Controls.Converters;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Controls.ComboBoxes;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Dravidor.GUI.Portable.Controls.Text;
using Dravidor.GUI.Portable.Text;
using ObroVex.GUI.Models;
using System;

namespace ObroVex.GUI.Controls;

public partial class AIModelSelector : UserControl
{
	public AIModelSelector()
	{
		// Loads the control's markup, which must happen before any named elements from it are
		// used.
		InitializeComponent();
	}

	/// <summary>
	/// Registered as styled properties so Models and SelectedModel can take part in bindings and
	/// styles; no default is given, so both are null until set.
	/// </summary>
	public static readonly StyledProperty<ShortlistedModelWrapper[]> ModelsProperty = AvaloniaProperty.Register<AIModelSelector, ShortlistedModelWrapper[]>(nameof(Models));
	public ShortlistedModelWrapper[] Models { get => GetValue(ModelsProperty); set => SetValue(ModelsProperty, value); }
	public static readonly StyledProperty<ShortlistedModelWrapper> SelectedModelProperty = AvaloniaProperty.Register<AIModelSelector, ShortlistedModelWrapper>(nameof(SelectedModel));
	public ShortlistedModelWrapper SelectedModel { get => GetValue(SelectedModelProperty); set => SetValue(SelectedModelProperty, value); }
	/// <summary>
	/// Created with the instance and never replaced because there is no setter, so every reader
	/// sees the same object.
	/// </summary>
	public BasicFilter Filter { get; } = new BasicFilter();

	public event EventHandler<RoutedEventArgs> ConfigureModels;
	/// <summary>
	/// Re-raises with this control as sender instead of the clicked element, keeping the original
	/// args; does nothing when no handler is attached.
	/// </summary>
	private void ConfigureModels_Click(object sender, RoutedEventArgs e) => ConfigureModels?.Invoke(this, e);
}
