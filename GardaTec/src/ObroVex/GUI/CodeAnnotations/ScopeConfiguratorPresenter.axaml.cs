/*
 * Shows a bindable scope configurator and lets clicks raise or lower its maximum scope depth by
 * one. Only deterministic configurators change, and any exception from the change appears in an
 * error box instead of escaping the handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Dravidor.GUI.Portable.Controls.Basic;
using DravidorDevTools.Parsing.SemanticOutline;
using System;

namespace ObroVex.GUI.CodeAnnotations;

public partial class ScopeConfiguratorPresenter : UserControl
{
	public ScopeConfiguratorPresenter()
	{
		InitializeComponent();
	}

	/// <summary>
	/// A styled property, so the configurator can be bound or styled from markup.
	/// </summary>
	public static readonly StyledProperty<IScopeConfigurator?> ConfiguratorProperty =
		AvaloniaProperty.Register<ScopeConfiguratorPresenter, IScopeConfigurator?>(nameof(Configurator));

	public IScopeConfigurator? Configurator
	{
		get => GetValue(ConfiguratorProperty);
		set => SetValue(ConfiguratorProperty, value);
	}

	private void IncreaseDepth_Click(object? sender, RoutedEventArgs e)
	{
		try
		{
			// Any other configurator, or null, leaves the click without effect.
			if (Configurator is IDeterministicScopeConfigurator configurator)
			{
				configurator.MaxScopesDepth = configurator.MaxScopesDepth + 1;
			}
		}
		catch (Exception err)
		{
			this.ShowErrorBox(err);
		}
	}

	private void DecreaseDepth_Click(object? sender, RoutedEventArgs e)
	{
		try
		{
			// The depth never goes below zero: at 0 the click changes nothing, and at 1 it sets 0.
			if (Configurator is IDeterministicScopeConfigurator configurator && configurator.MaxScopesDepth > 0)
			{
				configurator.MaxScopesDepth = configurator.MaxScopesDepth - 1;
			}
		}
		catch (Exception err)
		{
			this.ShowErrorBox(err);
		}
	}
}
