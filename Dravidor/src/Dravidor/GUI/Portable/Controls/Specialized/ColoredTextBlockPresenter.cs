/*
 * Avalonia control that lays out a ColoredTextBlockCollection as one horizontal line of separately
 * formatted runs, each coloured and styled by its integer type and style index. Property changes
 * mark the runs stale. MeasureOverride rebuilds the list of placed runs and returns their combined
 * size, and Render draws each run's background and text, rebuilding first if a change arrived
 * after the last measure. Brushes come from the Brushes or SimpleBrushes properties when set,
 * otherwise from a theme palette found through the app host for the collection's enum type. Styles
 * follow the same explicit-then-theme order. When there are no blocks, FallbackText is drawn as a
 * single run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Dravidor.Core.Text;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Theming;

namespace Dravidor.GUI.Portable.Controls.Specialized
{
	public class ColoredTextBlockPresenter : TemplatedControl
	{
		public static readonly StyledProperty<Dravidor.Core.Text.ColoredTextBlockCollection> BlocksProperty = PropertyRegistrar<Dravidor.Core.Text.ColoredTextBlockCollection>.Register<ColoredTextBlockPresenter>("Blocks", null, HighlightFlags.Strikethrough | HighlightFlags.Border);
		public static readonly StyledProperty<BrushSet> BrushesProperty = PropertyRegistrar<BrushSet>.Register<ColoredTextBlockPresenter>("Brushes", null, HighlightFlags.Strikethrough | HighlightFlags.Border);
		public static readonly StyledProperty<IBrushLookup> SimpleBrushesProperty = PropertyRegistrar<IBrushLookup>.Register<ColoredTextBlockPresenter>("SimpleBrushes", null, HighlightFlags.Strikethrough | HighlightFlags.Border);
		public static readonly StyledProperty<TextStyles> StylesProperty = PropertyRegistrar<TextStyles>.Register<ColoredTextBlockPresenter>("Styles", null, HighlightFlags.Strikethrough | HighlightFlags.Border);
		public static readonly StyledProperty<TextDecorationCollection> TextDecorationsProperty = PropertyRegistrar<Avalonia.Media.TextDecorationCollection>.Register<ColoredTextBlockPresenter>("TextDecorations", null, HighlightFlags.None);
		public static readonly StyledProperty<string> FallbackTextProperty = PropertyRegistrar<string>.Register<ColoredTextBlockPresenter>("FallbackText", null, HighlightFlags.Strikethrough | HighlightFlags.Border);

		public static readonly StyledProperty<bool> IsSelectedProperty = PropertyRegistrar<bool>.Register<ColoredTextBlockPresenter>("IsSelected", false, HighlightFlags.Strikethrough | HighlightFlags.Border);
		public static readonly StyledProperty<bool> IsStrikethroughProperty = PropertyRegistrar<bool>.Register<ColoredTextBlockPresenter>("IsStrikethrough", false, HighlightFlags.Strikethrough | HighlightFlags.Border);

		public static readonly StyledProperty<Brush> SelectionBackgroundProperty = PropertyRegistrar<Brush>.Register<ColoredTextBlockPresenter>("SelectionBackground", null, HighlightFlags.Border);
		public static readonly StyledProperty<Brush> SelectionForegroundProperty = PropertyRegistrar<Brush>.Register<ColoredTextBlockPresenter>("SelectionForeground", null, HighlightFlags.None);


		/// <summary>
		/// One formatted run, with its left offset X and its vertical offset Y inside the line.
		/// </summary>
		class PlacedText
		{
			public readonly FormattedText Text;
			public readonly IBrush Background;
			public double X;
			public double Y;
			public readonly double Transparency;

			public PlacedText(FormattedText text, IBrush background, double x, double transparency = 0, string tooltipText = null)
			{
				Text = text;
				Background = background;
				X = x;
				Transparency = transparency;
			}
		}

		/// <summary>
		/// Runs built by the last RebuildBlocks, in left-to-right order; Render draws them without
		/// re-measuring.
		/// </summary>
		readonly List<PlacedText> _Blocks;
		/// <summary>
		/// Brushes set through the Brushes and SimpleBrushes properties; when HasAny is false,
		/// CreatePlacedText turns to the theme instead.
		/// </summary>
		ThemeManager.PaletteLookup _FixedBrushes;
		/// <summary>
		/// Theme palette cached for _LastKnownType, so consecutive runs of the same enum type skip
		/// the host lookup.
		/// </summary>
		ThemeManager.PaletteLookup _LastKnownImplicitBrushes;
		Type _LastKnownType;
		/// <summary>
		/// Theme font styles cached for _LastKnownStyleType, on the same terms as the brush cache.
		/// </summary>
		TextStyles _LastKnownImplicitStyles;
		Type _LastKnownStyleType;
		/// <summary>
		/// Styles set through the Styles property; these take precedence over the theme's font
		/// styles.
		/// </summary>
		TextStyles _ExplicitStyles;
		/// <summary>
		/// Copy of IsSelected that CreatePlacedText reads; the IsSelected branch of
		/// OnPropertyChanged sets no rebuild flag, so new selection colours are applied at the next
		/// rebuild.
		/// </summary>
		bool _IsSelected;
		
		public ColoredTextBlockPresenter()
		{
			_Blocks = new List<PlacedText>();
			// Setting Focusable to false keeps the presenter out of keyboard focus.
			Focusable = false;
		}

		public Dravidor.Core.Text.ColoredTextBlockCollection Blocks { get => GetValue(BlocksProperty); set => SetValue(BlocksProperty, value); }
		public BrushSet Brushes { get => GetValue(BrushesProperty); set => SetValue(BrushesProperty, value); }
		public IBrushLookup SimpleBrushes { get => GetValue(SimpleBrushesProperty); set => SetValue(SimpleBrushesProperty, value); }
		public TextStyles Styles { get => GetValue(StylesProperty); set => SetValue(StylesProperty, value); }
		public TextDecorationCollection TextDecorations { get => GetValue(TextDecorationsProperty); set => SetValue(TextDecorationsProperty, value); }
		public string FallbackText { get => GetValue(FallbackTextProperty); set => SetValue(FallbackTextProperty, value); }

		public bool IsSelected { get => GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }
		public bool IsStrikethrough { get => GetValue(IsStrikethroughProperty); set => SetValue(IsStrikethroughProperty, value); }
		public Brush SelectionBackground { get => GetValue(SelectionBackgroundProperty);  set => SetValue(SelectionBackgroundProperty, value); }
		public Brush SelectionForeground { get => GetValue(SelectionForegroundProperty); set => SetValue(SelectionForegroundProperty, value); }


		/// <summary>
		/// The app host is looked up on the first theme lookup and then reused; _RebuildPending is
		/// set by property changes and cleared when RebuildBlocks starts.
		/// </summary>
		AppHost _Service;
		bool _RebuildPending;

		protected override Size MeasureOverride(Size availableSize)
		{
			// RebuildBlocks returns null only when there are neither blocks nor fallback text, and
			// in that case the base measurement applies.
			return RebuildBlocks() ?? base.MeasureOverride(availableSize);
		}

		private Size? RebuildBlocks()
		{
			_RebuildPending = false;
			_Blocks.Clear();
			// When Blocks is null, the type and style enums are null as well.
			var blocks = Blocks?.Blocks;
			var type = Blocks?.TypeEnum;
			var style = Blocks?.StyleEnum;
			if (blocks == null)
			{
				string txt = FallbackText;
				if (txt != null)
				{

					// The fallback run is placed at X 0 with type and style index 0; its
					// rounded-up size is returned as is and its Y stays 0.
					var block = CreatePlacedText(type, style, txt, 0, 0, 0);
					_Blocks.Add(block);
						return new Size(System.Math.Ceiling(block.Text.Width), System.Math.Ceiling(block.Text.Height));
				}
				else
					return null;
			}

			// Runs are laid end to end, each X being the sum of the rounded-up widths before it,
			// trailing spaces included. With widths 10.2 and 5.5, the second run starts at 11 and
			// the total width is 17.
			double cumulativeOffset = 0;
			double maxHeight = 0;
			foreach (var b in blocks)
			{
				var placed = CreatePlacedText(type, style, b.Text ?? "", b.Type, b.Style, cumulativeOffset);
				cumulativeOffset += System.Math.Ceiling(placed.Text.WidthIncludingTrailingWhitespace);
				_Blocks.Add(placed);
				maxHeight = System.Math.Max(maxHeight, System.Math.Ceiling(placed.Text.Height));
			}
			// Y is half the difference from the tallest run, so for a run of height 12 in a line
			// of height 16 it is 2. Shorter runs are centred inside the line.
			foreach (var b in _Blocks)
				b.Y = System.Math.Round((maxHeight-b.Text.Height)/2);
			// The height is the tallest rounded-up run; an empty block list returns a size of 0 by
			// 0 rather than null.
			return new Size(cumulativeOffset, maxHeight);
		}

		public override void Render(DrawingContext context)
		{
			base.Render(context);
			// Run backgrounds use the control's full arranged height, not the height of the run.
			var height = Bounds.Height;
			// A property change after the last measure leaves this flag set, so the runs are
			// rebuilt here before anything is drawn.
			if (_RebuildPending)
				RebuildBlocks();

			if (Background is IBrush b)
				context.DrawRectangle(b, null, new Rect(0, 0, this.Bounds.Width, this.Bounds.Height));

			// An exception while drawing ends the loop silently, and the runs after the one that
			// threw are not drawn in that pass.
			try
			{
				foreach(var block in _Blocks)
				{
					if (block.Background != null)
						context.DrawRectangle(block.Background, null, new Rect(block.X, block.Y, System.Math.Ceiling(block.Text.WidthIncludingTrailingWhitespace), height));
					// Opacity is 1 minus Transparency, so 0 draws the run fully opaque and 0.25
					// draws it at 75%.
					using(context.PushOpacity(1 - block.Transparency))
						context.DrawText(block.Text, new Point(block.X, block.Y));
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Brush, style and Foreground changes flag a rebuild and invalidate both visual and
		/// measure. Blocks and FallbackText only set the flag here, and the rebuild then happens at
		/// the next measure or render.
		/// </summary>
		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);
			if(change.Property == BrushesProperty)
			{
				_FixedBrushes.Palette = change.NewValue as BrushSet;
				_RebuildPending = true;
				InvalidateVisual();
				InvalidateMeasure();
			}
			else if(change.Property == SimpleBrushesProperty)
			{
				_FixedBrushes.Collection = change.NewValue as IBrushLookup;
				_RebuildPending = true;
				InvalidateVisual();
				InvalidateMeasure();
			}
			else if(change.Property == ForegroundProperty)
			{
				_RebuildPending = true;
				InvalidateVisual();
				InvalidateMeasure();
			}
			else if(change.Property == StylesProperty)
			{
				_ExplicitStyles = change.NewValue as TextStyles;
				_RebuildPending = true;
				InvalidateVisual();
				InvalidateMeasure();
			}
			else if(change.Property == IsSelectedProperty)
			{
				_IsSelected = IsSelected;
			}
			if(change.Property == FallbackTextProperty || change.Property == BlocksProperty)
			{
				_RebuildPending = true;
			}
		}

		private FormattedText CreateFormattedText(string text, IBrush brush, TextStyles.TextStyle style)
		{
			var ti = style.Typeface;
			// With no typeface in the style, one is built from the control's font family and
			// stretch, using the style's font style and weight when set and the control's values
			// otherwise.
			if(ti == default(Typeface))
				ti = new Typeface(FontFamily, style.FontStyle ?? FontStyle, style.FontWeight ?? FontWeight, FontStretch);
			// A null font size in the style falls back to the control's FontSize, and text is
			// always laid out left to right in the current culture.
			var t = new FormattedText(text ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, ti, style.FontSize ?? FontSize,
				brush);

			// An explicit TextDecorations collection replaces both the strikethrough and the
			// underline handling below.
			if (TextDecorations is TextDecorationCollection coll)
				t.SetTextDecorations(coll);
			else
			{
				if (IsStrikethrough)
					t.SetTextDecorations(Avalonia.Media.TextDecorations.Strikethrough);
				if (style.IsUnderlined)
					t.SetTextDecorations(Avalonia.Media.TextDecorations.Underline);
			}

			return t;
		}

		private PlacedText CreatePlacedText(Type typeEnum, Type styleEnum, string text, int type, int style, double offset)
		{
			ThemeManager.PaletteLookup brushes = _FixedBrushes;
			if(!brushes.HasAny)
			{
				// The cache compares Type references. A null typeEnum from a fallback run matches
				// the initially null _LastKnownType, so the first fallback run uses the default
				// lookup without asking the host.
				if(_LastKnownType == typeEnum)
					brushes = _LastKnownImplicitBrushes;
				else
				{
					if(_Service == null)
						_Service = AppHost.FindHost(this, false);
					// When no host is found the default lookup is used, and it is still cached for
					// this type.
					brushes = _Service?.Themes.LookupPalette(typeEnum) ?? default(ThemeManager.PaletteLookup);
					_LastKnownImplicitBrushes = brushes;
					_LastKnownType = typeEnum;
				}
			}

			TextStyles styles = _ExplicitStyles;
			// Theme styles are looked up only when a style enum exists; with no explicit styles
			// and no enum, runs get a default TextStyle.
			if(styles == null && styleEnum != null)
			{
				if(_LastKnownStyleType == styleEnum)
					styles = _LastKnownImplicitStyles;
				else
				{
					if(_Service == null)
						_Service = AppHost.FindHost(this, false);
					styles = _Service?.Themes.GetFontStyles(styleEnum);
					_LastKnownImplicitStyles = styles;
					_LastKnownStyleType = styleEnum;
				}
			}

			BrushSet.BrushPair brush;

			// Selection overrides the per-type colours: selection brushes when set, otherwise the
			// palette's Default pair. With no palette and no selection brushes, both brushes are
			// null and the control's Foreground and Background apply.
			if(_IsSelected)
			{
				brush = new BrushSet.BrushPair(SelectionForeground ?? brushes.Palette?.Default.Foreground, SelectionBackground ?? brushes.Palette?.Default.Background);
			}
			else if(brushes.Palette != null)
				brush = brushes.Palette.Entries.TryGet(type);
			else if(brushes.Collection != null)
				brush = new BrushSet.BrushPair(brushes.Collection?.BrushAt(type), null);
			else
				brush = default(BrushSet.BrushPair);

			// Null brushes in the pair fall back to the control's Foreground and Background.
			return new PlacedText(
				CreateFormattedText(text, brush.Foreground ?? Foreground, styles?.Styles?.TryGet(style) ?? default(TextStyles.TextStyle)),
				brush.Background ?? Background,
				offset,
				brush.Transparency,
				text);
		}
	}
}
