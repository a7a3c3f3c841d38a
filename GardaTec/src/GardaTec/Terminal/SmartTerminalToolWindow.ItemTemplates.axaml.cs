/*
 * Builds, in code, the item templates for the terminal tool window's lists. Each favorite row is a
 * two-column grid: the first column shows either a favorite toggle bound to IsFavorite or an icon
 * picked by rules, depending on IsFixed, and the builder that calls it fills the second column.
 * The Func-based factories wrap these builders, so each item they build gets its own control tree.
 * Suggestion items instead get a label whose icon is chosen from Kind, and every LoadIcon call
 * opens a new bitmap from an avares asset.
 */
using Dravidor.GUI.Portable.Controls.Basic;
using System;
using System.IO;
using Avalonia.Collections;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Controls.Templates;
using Dravidor.GUI.Portable.Controls;
using Dravidor.GUI.Portable.Controls.RuleBased;

namespace GardaTec.Terminal
{
	public partial class SmartTerminalToolWindow : UserControl
	{
		/// <summary>
		/// The toggle and the icon both sit in column 0, and their opposite IsFixed bindings keep
		/// just one visible at a time, so the Auto column fits whichever is shown.
		/// </summary>
		private static Grid CreateFavoriteItemGrid()
		{
			var grid = new Grid();
			grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
			grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

			var favoriteButton = new FavoriteItemButton();
			grid.Children.Add(favoriteButton);
			favoriteButton.Bind(ToggleButton.IsCheckedProperty, new Binding("IsFavorite"));
			favoriteButton.Margin = new Thickness(0, 0, 5, 0);
			favoriteButton.Bind(Visual.IsVisibleProperty, new Binding("!IsFixed"));

			var icon = new RuleBasedImage();
			grid.Children.Add(icon);
			icon.Margin = new Thickness(0, 0, 5, 0);
			icon.Bind(RuleBasedImage.ValueProperty, new Binding("Icon"));
			// The rule set is found by dynamic resource lookup, so a collection must be registered
			// under this key in reachable resources for icons to show.
			icon.Bind(RuleBasedImage.RulesProperty, new DynamicResourceExtension("ProjectArtifactIconRules"));
			icon.Bind(Visual.IsVisibleProperty, new Binding("IsFixed"));

			return grid;
		}

		private static Control BuildFavoriteItemWithSuffixTemplate()
		{
			var grid = CreateFavoriteItemGrid();

			var textPanel = new StackPanel();
			grid.Children.Add(textPanel);
			textPanel.Orientation = Orientation.Horizontal;
			Grid.SetColumn(textPanel, 1);

			var text = new TextBlock();
			textPanel.Children.Add(text);
			// An empty Binding binds to the DataContext itself, so the item object is shown as the
			// main text.
			text.Bind(TextBlock.TextProperty, new Binding());

			var suffix = new TextBlock();
			textPanel.Children.Add(suffix);
			suffix.Bind(TextBlock.TextProperty, new Binding("Suffix"));
			// Half opacity dims the suffix beside the main text.
			suffix.Opacity = 0.5;

			return grid;
		}

		private static Control BuildFavoriteItemWithToolTipTemplate()
		{
			var grid = CreateFavoriteItemGrid();

			var text = new TextBlock();
			grid.Children.Add(text);
			text.Bind(TextBlock.TextProperty, new Binding());
			// Text longer than 800 pixels is cut off, and the tooltip bound to the same item shows
			// it in full.
			text.MaxWidth = 800;
			Grid.SetColumn(text, 1);
			text.Bind(ToolTip.TipProperty, new Binding());

			return grid;
		}

		private static Control BuildItemsPanel()
		{
			return new VirtualizingStackPanel();
		}

		private static IImage LoadIcon(string uri)
		{
			return new Bitmap(AssetLoader.Open(new Uri(uri)));
		}

		private static IResourceDictionary CreateMergedResources() => new CommonResources();

		/// <summary>The icons of the project-level artifacts (built-in directories, commands and environments).</summary>
		private static EnumRuleCollection CreateProjectArtifactIconRules()
		{
			// The Value strings are what the IsFixed icon's bound Icon value is matched against.
			return new EnumRuleCollection
			{
				new PresentationRule { Value = "Build", Image = LoadIcon("avares://DravidorPortableGUI/Icons/16x16/Actions/build-diagonal.png") },
				new PresentationRule { Value = "Windows", Image = LoadIcon("avares://DravidorPortableGUI/Icons/16x16/Tools/win10.png") },
				new PresentationRule { Value = "Linux", Image = LoadIcon("avares://DravidorPortableGUI/Icons/16x16/Tools/linux.png") },
			};
		}

		private static IDataTemplate CreateDirectoryNodeTemplate() => new FuncDataTemplate<object>((_, _) => BuildFavoriteItemWithSuffixTemplate());
		private static IDataTemplate CreateCommandNodeTemplate() => new FuncDataTemplate<object>((_, _) => BuildFavoriteItemWithToolTipTemplate());
		/// <summary>
		/// The cast holds because BuildItemsPanel returns a VirtualizingStackPanel, which creates
		/// containers mainly for items in view.
		/// </summary>
		private static ITemplate<Panel> CreateDirectoryItemsPanel() => new FuncTemplate<Panel>(() => (Panel)BuildItemsPanel());
		private static IDataTemplate CreateDirectoryItemTemplate() => new FuncDataTemplate<object>((_, _) => BuildSuggestionTemplate());

		private static Control BuildSuggestionTemplate()
		{
			var label = new RuleBasedLabel();
			label.Bind(RuleBasedLabel.ValueProperty, new Binding("Kind"));
			label.Bind(RuleBasedLabel.TextProperty, new Binding("Text"));
			label.Bind(ToolTip.TipProperty, new Binding("Hint"));

			// Each label gets its own rule collection and three freshly loaded bitmaps, keyed by
			// the Kind values Command, File and Directory.
			var rules = new EnumRuleCollection();
			rules.Add(new PresentationRule { Value = "Command", Image = LoadIcon("avares://DravidorPortableGUI/Icons/16x16/Elements/gear-light.png") });
			rules.Add(new PresentationRule { Value = "File", Image = LoadIcon("avares://DravidorPortableGUI/Icons/16x16/NewIDE/Files/document.png") });
			rules.Add(new PresentationRule { Value = "Directory", Image = LoadIcon("avares://DravidorPortableGUI/Icons/16x16/Actions/openfolder.png") });
			label.Rules = rules;

			return label;
		}
	}
}
