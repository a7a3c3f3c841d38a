using Dravidor.GUI.Portable.AdvancedEditor;
using System;
using System.Collections.Generic;
using Dravidor.GUI.Portable.Theming;

public static class HighlightExtensions
{
	/// <summary>
	/// Returns null when either argument is null; otherwise gets the brush provider for T with the
	/// Required query option and wraps the document in a cached scroll-marker source.
	/// </summary>
	public static IScrollMarkerSource CreateHighlightProvider<T>(this ThemeManager prov, IHighlightDocument<T> target) where T : struct, Enum
	{
		if (target == null || prov == null)
			return null;
			
		var theme = prov.GetBrushProvider<T>(ThemeManager.QueryOptions.Required);
		return new ScrollMarkerSource<T>(target, new BrushStyleResolver<T>(theme));
	}
	public static IScrollMarkerSource CreateProvider<T>(IHighlightDocument<T> theState, IAttributeResolver<T> resolver)
		where T : struct, Enum
	{
		return new ScrollMarkerSource<T>(theState, resolver);
	}
	/// <summary>
	/// Resolves overlay attributes from a brush provider, one brush per enum value.
	/// </summary>
	public class BrushStyleResolver<T2> : IAttributeResolver<T2> where T2 : Enum
	{
		private readonly IBrushProvider<T2> colorMapping;
		public BrushStyleResolver(IBrushProvider<T2> colors2)
		{
			colorMapping = colors2;
		}
		public OverlayAttributes GetAttributesForType(T2 type)
		{
			return new(colorMapping.GetBrush(type), false);
		}

		/// <summary>
		/// Compares the values' integer conversions, so a tie returns second.
		/// </summary>
		public T2 CombineValues(T2 first, T2 second)
		{
			// By default, just pick a color with a higher value if provided.
			if (Convert.ToInt32(first) > Convert.ToInt32(second))
				return first;
			else
				return second;
		}
	}
	/// <summary>
	/// Turns a document's highlight blocks into scroll-track overlay blocks. The result is cached
	/// until the track length, the source length or the document generation changes.
	/// </summary>
	class ScrollMarkerSource<T1> : IScrollMarkerSource where T1 : struct, Enum
	{
		private readonly IHighlightDocument<T1> backingState;
		private readonly IAttributeResolver<T1> colors;

		public ScrollMarkerSource(IHighlightDocument<T1> backingState, IAttributeResolver<T1> colors)
		{
			this.backingState = backingState;
			this.colors = colors;
			cachedHighlights = null;
			cachedGeneration = -1;
			cachedTargetLength = -1;
			cachedSourceLength = -1;
		}

		public int Generation => backingState.Generation;
		readonly IEqualityComparer<T1> comparer = EqualityComparer<T1>.Default;
		public OverlayBlock[] GetActualOverlayBlocks(int targetLength, int sourceLength, ScrollBarTheme theme)
		{
			// All four conditions must hold to reuse the cache, so a change in either length or a
			// new generation forces a rebuild.
			if (cachedHighlights != null && cachedTargetLength == targetLength && cachedSourceLength == sourceLength && cachedGeneration == backingState.Generation)
				return cachedHighlights;

			// These must be stored before MapHighlightBlocks runs, because ToTrackPosition scales
			// with the cached lengths.
			cachedTargetLength = targetLength;
			cachedSourceLength = sourceLength;
			cachedGeneration = backingState.Generation;
			cachedHighlights = MapHighlightBlocks(theme);
			return cachedHighlights;
		}

		/// <summary>
		/// Scales a source offset onto the track proportionally. For example, index 250 with source
		/// 1000 and target 400 gives 100. Index equal to the source length is allowed so end
		/// offsets map to the track end; anything outside that range, or a zero source length, maps
		/// to 0.
		/// </summary>
		public int ToTrackPosition(int index)
		{
			if(index < 0 || index > cachedSourceLength || cachedSourceLength == 0)
				return 0;
			return index * cachedTargetLength / cachedSourceLength;
		}

		OverlayBlock[] MapHighlightBlocks(ScrollBarTheme theme)
		{
			IEnumerable<HighlightBlock<T1>> sourceBlocks = backingState.GetHighlightBlocks();
			var result = new List<OverlayBlock>();
			OverlayBlock curBlockGroup = default;
			T1 prevType = default;
			// A null block sequence is treated as empty.
			foreach (var src in sourceBlocks ?? Array.Empty<HighlightBlock<T1>>())
			{
				var minOffset = ToTrackPosition(src.StartOffset);
				var maxOffset = ToTrackPosition(src.GetEndOffset());
				var blockLen = maxOffset - minOffset;
				// A zero-length group means none is open yet. A new group starts only when this
				// block begins past the group end plus minimum length plus spacing.
				if (curBlockGroup.Length == 0 || minOffset >= curBlockGroup.End + theme.MinimumHighlightBlockLength + theme.MinimumHighlightBlockSpacing)
				{
					//Beginning a new block
					if (curBlockGroup.Length > 0)
						result.Add(curBlockGroup);
					prevType = src.HighlightKind;
					// Blocks shorter than the theme minimum are stretched to it.
					curBlockGroup = new OverlayBlock(colors.GetAttributesForType(src.HighlightKind), minOffset, Math.Max(theme.MinimumHighlightBlockLength, blockLen));
					continue;
				}

				//Merging with an existing block
				var newMax = Math.Max(Math.Max(curBlockGroup.End, maxOffset), curBlockGroup.Offset + theme.MinimumHighlightBlockLength);
				if (!comparer.Equals(src.HighlightKind, prevType))
				{
					//The block colors don't match. Split into two blocks.
					if (newMax - curBlockGroup.Offset >= 2 * theme.MinimumHighlightBlockLength)
					{
						var mid = Math.Max(minOffset, curBlockGroup.Offset + theme.MinimumHighlightBlockLength);
						mid = Math.Min(mid, newMax - theme.MinimumHighlightBlockLength);
						result.Add(new OverlayBlock(curBlockGroup.Attributes, curBlockGroup.Offset, mid - curBlockGroup.Offset));
						curBlockGroup = new OverlayBlock(colors.GetAttributesForType(src.HighlightKind), mid, newMax - mid);
						prevType = src.HighlightKind;
						continue;
					}
				}

				// When the kinds match or the span is too short to split, the resolver picks one
				// kind and the group takes its attributes.
				prevType = colors.CombineValues(prevType, src.HighlightKind);
				curBlockGroup = new OverlayBlock(colors.GetAttributesForType(prevType), curBlockGroup.Offset, newMax - curBlockGroup.Offset);
			}
			// Flushes the last open group.
			if (curBlockGroup.Length > 0)
				result.Add(curBlockGroup);
			return result.ToArray();
		}

		int cachedGeneration, cachedTargetLength, cachedSourceLength;
		OverlayBlock[] cachedHighlights;
	}
}
