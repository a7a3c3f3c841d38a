using System;
using System.Collections.Generic;
using Avalonia.Media;
using Dravidor.GUI.Portable.AdvancedEditor;
using GardaTec.Terminal;

/// <summary>
/// Makes the marks an editor's scroll bar shows (its left, middle and right overlays) from tagged
/// lines: each HighlightBlock of the tags (a kind, a first line and a count) becomes a block of
/// the track, coloured by its kind. Blocks closer than the theme's minimum spacing are merged; a
/// merged block takes the kind the resolver prefers (by default the higher value).
/// </summary>
public static class OverlayFactory
{
	/// <summary>
	/// Marks coloured by the theme: <paramref name="theme"/> is the program's theme (AppHost,
	/// its ThemeManager, or the VisualThemingEngine of a tool window).
	/// </summary>
	public static IScrollMarkerSource CreateScrollBarOverlay<T>(object theme, IHighlightDocument<T> tags) where T : struct, Enum
	{
		if (tags == null)
			return null;
		return new ScrollMarkerSource<T>(tags, new BrushResolver<T>(ResolveBrushes<T>(theme)));
	}

	/// <summary>Marks coloured by a tool window's theming engine.</summary>
	public static IScrollMarkerSource CreateOverlay<T>(VisualThemingEngine engine, IHighlightDocument<T> tags) where T : struct, Enum
		=> CreateScrollBarOverlay<T>(engine, tags);

	/// <summary>Marks of a change review, coloured and merged by the diff resolver.</summary>
	public static IScrollMarkerSource CreateDiffOverlay<T>(IHighlightDocument<T> tags, IAttributeResolver<T> resolver) where T : struct, Enum
	{
		if (tags == null || resolver == null)
			return null;
		return new ScrollMarkerSource<T>(tags, resolver);
	}

	static Func<T, IBrush> ResolveBrushes<T>(object theme) where T : struct, Enum
	{
		switch (theme)
		{
			case VisualThemingEngine engine:
				var table = engine.GetEnumBrushes<T>();
				return table == null ? null : table.GetBrush;
			case AppHost host:
				return ResolveBrushes<T>(host.Themes);
			case Dravidor.GUI.Portable.Theming.ThemeManager themes:
				var provider = themes.GetBrushProvider<T>(0);
				return provider == null ? null : provider.GetBrush;
			case IBrushProvider<T> brushes:
				return brushes.GetBrush;
			default:
				return null;
		}
	}

	/// <summary>Each kind takes its brush; two kinds at one place merge into the higher value.</summary>
	sealed class BrushResolver<T> : IAttributeResolver<T> where T : struct, Enum
	{
		readonly Func<T, IBrush> _Brushes;

		public BrushResolver(Func<T, IBrush> brushes) => _Brushes = brushes;

		public OverlayAttributes GetAttributesForType(T type) => new OverlayAttributes(_Brushes?.Invoke(type));

		public T CombineValues(T first, T second) => Convert.ToInt64(first) >= Convert.ToInt64(second) ? first : second;
	}

	/// <summary>
	/// The marks of one tag source, mapped from document lines onto the track's pixels; the result
	/// is kept until the tags' generation or either length changes.
	/// </summary>
	sealed class ScrollMarkerSource<T> : IScrollMarkerSource where T : struct, Enum
	{
		readonly IHighlightDocument<T> _Tags;
		readonly IAttributeResolver<T> _Resolver;
		readonly IEqualityComparer<T> _Comparer = EqualityComparer<T>.Default;
		OverlayBlock[] _Cached;
		int _CachedGeneration = -1, _CachedTrackLength = -1, _CachedLineCount = -1;

		public ScrollMarkerSource(IHighlightDocument<T> tags, IAttributeResolver<T> resolver)
		{
			_Tags = tags;
			_Resolver = resolver;
		}

		public int Generation => _Tags.Generation;

		/// <param name="trackLength">The track's length in pixels.</param>
		/// <param name="lineCount">The number of lines the track stands for.</param>
		public OverlayBlock[] GetActualOverlayBlocks(int trackLength, int lineCount, ScrollBarTheme theme)
		{
			if (_Cached != null && _CachedTrackLength == trackLength && _CachedLineCount == lineCount && _CachedGeneration == _Tags.Generation)
				return _Cached;
			_CachedTrackLength = trackLength;
			_CachedLineCount = lineCount;
			_CachedGeneration = _Tags.Generation;
			_Cached = Map(trackLength, lineCount, theme ?? new ScrollBarTheme());
			return _Cached;
		}

		static int ToTrack(int line, int trackLength, int lineCount)
		{
			if (lineCount <= 0 || line < 0)
				return 0;
			if (line > lineCount)
				line = lineCount;
			return (int)((long)line * trackLength / lineCount);
		}

		OverlayBlock[] Map(int trackLength, int lineCount, ScrollBarTheme theme)
		{
			var result = new List<OverlayBlock>();
			OverlayBlock group = default;
			T groupKind = default;
			int minLength = theme.MinimumHighlightBlockLength, spacing = theme.MinimumHighlightBlockSpacing;

			foreach (var block in _Tags.GetHighlightBlocks() ?? Array.Empty<HighlightBlock<T>>())
			{
				int start = ToTrack(block.StartOffset, trackLength, lineCount);
				int end = ToTrack(block.GetEndOffset(), trackLength, lineCount);
				if (group.Length == 0 || start >= group.End + minLength + spacing)
				{
					// Far enough from the open group: the group is closed and a new one begins, at
					// least minLength long so that a single line stays visible.
					if (group.Length > 0)
						result.Add(group);
					groupKind = block.HighlightKind;
					group = new OverlayBlock(_Resolver.GetAttributesForType(groupKind), start, Math.Max(minLength, end - start));
					continue;
				}

				int newEnd = Math.Max(Math.Max(group.End, end), group.Offset + minLength);
				if (!_Comparer.Equals(block.HighlightKind, groupKind) && newEnd - group.Offset >= 2 * minLength)
				{
					// Another kind close by: the span is split so both kinds stay visible.
					int mid = Math.Max(start, group.Offset + minLength);
					mid = Math.Min(mid, newEnd - minLength);
					result.Add(new OverlayBlock(group.Attributes, group.Offset, mid - group.Offset));
					groupKind = block.HighlightKind;
					group = new OverlayBlock(_Resolver.GetAttributesForType(groupKind), mid, newEnd - mid);
					continue;
				}

				groupKind = _Resolver.CombineValues(groupKind, block.HighlightKind);
				group = new OverlayBlock(_Resolver.GetAttributesForType(groupKind), group.Offset, newEnd - group.Offset);
			}
			if (group.Length > 0)
				result.Add(group);
			return result.ToArray();
		}
	}
}
