using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dravidor.GUI.Portable.Controls.RuleBased;
using System;
using System.Collections.Concurrent;

namespace GardaTec.Build;
public partial class PostBuildLinkPresenter : UserControl
{
	public static readonly StyledProperty<PostBuildLink[]> LinksProperty = AvaloniaProperty.Register<PostBuildLinkPresenter, PostBuildLink[]>(nameof(Links));
	public PostBuildLinkPresenter()
	{
		InitializeComponent();
	}

	public PostBuildLink[] Links
	{
		get => GetValue(LinksProperty);
		set => SetValue(LinksProperty, value);
	}

	private void HandlePostBuildLink_Click(object? sender, RoutedEventArgs e)
	{
		// Each templated button's DataContext is its PostBuildLink; other senders are ignored.
		if ((sender as Control)?.DataContext is PostBuildLink b)
		{
			// Failures in a link's action go to ReportError rather than escaping the click
			// handler.
			try
			{
				b.Action();
			}
			catch (System.Exception ex)
			{
				AppHost.ReportException(this, ex);
			}
		}
	}
}

/// <summary>
/// A link offered after a build (e.g. "Program the device", "Open the map file"): its text, its
/// icon and what clicking it does.
/// </summary>
public class PostBuildLink
{
	public PostBuildLink(string text, object icon, Action action)
	{
		Text = text;
		Icon = icon;
		Action = action;
	}

	public string Text { get; }
	public object Icon { get; }
	public Action Action { get; }

	public override string ToString() => Text;
}
