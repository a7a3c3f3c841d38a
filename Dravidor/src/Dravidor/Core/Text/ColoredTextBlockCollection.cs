using System;
using System.Collections.Generic;
using System.Linq;

namespace Dravidor.Core.Text
{
    /// <summary>
    /// A run of text with a colour (a value of the collection's type enum) and a style (a value of
    /// its style enum), both given as numbers.
    /// </summary>
    public class ColoredTextBlock
    {
        public ColoredTextBlock(string text, int type, int style)
        {
            Text = text;
            Type = type;
            Style = style;
        }

        public string Text { get; }
        public int Type { get; }
        public int Style { get; }

        public override string ToString() => Text;
    }

    /// <summary>
    /// Text made of coloured runs, as labels and lists show it: the enum types that name the
    /// colours and styles of the runs, and the runs in order.
    /// </summary>
    public class ColoredTextBlockCollection
    {
        public ColoredTextBlockCollection(Type typeEnum, Type styleEnum, ColoredTextBlock[] blocks)
        {
            TypeEnum = typeEnum;
            StyleEnum = styleEnum;
            Blocks = blocks ?? Array.Empty<ColoredTextBlock>();
        }

        /// <summary>Plain runs, one for each text, in the first colour and style.</summary>
        public ColoredTextBlockCollection(Type typeEnum, string[] texts)
            : this(typeEnum, null, texts.ArraySelectPlain())
        {
        }

        public Type TypeEnum { get; }
        public Type StyleEnum { get; }
        public ColoredTextBlock[] Blocks { get; }

        public static ColoredTextBlockCollection MakeSimple(string text) => new ColoredTextBlockCollection(null, new[] { text });

        public ColoredTextBlockCollection WithExtraBlocks(ColoredTextBlock[] blocks) => new ColoredTextBlockCollection(TypeEnum, StyleEnum, Blocks.Concat(blocks).ToArray());

        public ColoredTextBlockCollection WithPrefixBlocks(ColoredTextBlock[] blocks) => new ColoredTextBlockCollection(TypeEnum, StyleEnum, blocks.Concat(Blocks).ToArray());

        /// <summary>
        /// The text with every occurrence of <paramref name="filter"/> in the colour
        /// <paramref name="matchKind"/> (and the style <paramref name="matchStyle"/> of
        /// <paramref name="styleEnum"/>, when given); the rest keeps the first colour.
        /// </summary>
        public static ColoredTextBlockCollection HighlightAll<T>(string text, string filter, StringComparison comparison, T matchKind, Type styleEnum = null, Enum matchStyle = null) where T : Enum
        {
            text ??= "";
            int kind = Convert.ToInt32(matchKind);
            int style = matchStyle == null ? 0 : Convert.ToInt32(matchStyle);
            var blocks = new List<ColoredTextBlock>();
            int pos = 0;
            if (!string.IsNullOrEmpty(filter))
            {
                for (int idx = text.IndexOf(filter, comparison); idx >= 0; idx = text.IndexOf(filter, pos, comparison))
                {
                    if (idx > pos)
                        blocks.Add(new ColoredTextBlock(text.Substring(pos, idx - pos), 0, 0));
                    blocks.Add(new ColoredTextBlock(text.Substring(idx, filter.Length), kind, style));
                    pos = idx + filter.Length;
                }
            }
            if (pos < text.Length || blocks.Count == 0)
                blocks.Add(new ColoredTextBlock(text.Substring(pos), 0, 0));
            return new ColoredTextBlockCollection(typeof(T), styleEnum, blocks.ToArray());
        }

        public override string ToString() => string.Concat(Blocks.Select(b => b.Text));
    }

    static class ColoredTextBlockHelpers
    {
        public static ColoredTextBlock[] ArraySelectPlain(this string[] texts)
            => (texts ?? Array.Empty<string>()).Select(t => new ColoredTextBlock(t, 0, 0)).ToArray();
    }
}
