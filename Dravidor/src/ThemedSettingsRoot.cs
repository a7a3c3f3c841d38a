/*
 * Converts theme setting values to and from text for the settings tree: colors as hex strings,
 * fonts through the font specifier's own ToString and TryParse, and every other node type through
 * the base formatter. The constructor registers this formatter when the root is created.
 */
using Avalonia.Media;
using Dravidor.Core.Settings;
using Dravidor.Core.Text;
using Dravidor.GUI.Portable.Theming;

public class ThemedSettingsRoot : VirtualTreeHelpers
{
    public ThemedSettingsRoot()
    {
        AddLogicalFormatter(new LogicalFormatter());
    }
    /// <summary>
    /// Make sure the formatter/parser is not visible in the other inheritors
    /// </summary>
    protected class LogicalFormatter : VirtualTreeHelpers.LogicalFormatter
    {
        static class EmptyValueConstants
        {
            public const string EmptyText = "<empty>";
        }

        /// <summary>
        /// Alpha is written only when the color is not fully opaque, e.g. A=255, R=16, G=32, B=48
        /// gives "#102030", while A=128 gives "#80102030". The default Color is written as the
        /// "&lt;empty&gt;" marker.
        /// </summary>
        static string Color2String(Color color)
        {
            if (color == default(Color))
                return EmptyValueConstants.EmptyText;
            return (color.A == 255 ? "#" : $"#{color.A:x2}") + $"{color.R:x2}{color.G:x2}{color.B:x2}";
        }

        /// <summary>
        /// Accepts the "&lt;empty&gt;" marker (mapped back to the default Color), "#RRGGBB" with
        /// alpha 255, or "#AARRGGBB", which are the forms Color2String writes. Any other input
        /// returns null.
        /// </summary>
        public static Color? ParseColor(string text)
        {
            if (text == EmptyValueConstants.EmptyText)
                return default(Color);
            if (string.IsNullOrEmpty(text) || text[0] != '#')
                return null;

            byte A = 255;
            int pos = 1;

            if (text.Length == 9)
            {
                if (!byte.TryParse(text.Substring(pos, 2), System.Globalization.NumberStyles.HexNumber, null, out A))
                    return null;
                pos += 2;
            }

            // After the optional alpha pair, exactly six hex digits must remain, so an 8-character
            // input such as "#1020304" is rejected here.
            if (text.Length != pos + 6)
                return null;

            if (!byte.TryParse(text.Substring(pos, 2), System.Globalization.NumberStyles.HexNumber, null, out var R))
                return null;

            if (!byte.TryParse(text.Substring(pos + 2, 2), System.Globalization.NumberStyles.HexNumber, null, out var G))
                return null;
            if (!byte.TryParse(text.Substring(pos + 4, 2), System.Globalization.NumberStyles.HexNumber, null, out var B))
                return null;
            return Color.FromArgb(A, R, G, B);
        }

        public override string NodeValueToString(IBoundSettingNode node)
        {
            if (node is SettingValueBase<Color> brushNode)
                return Color2String(brushNode.Value);
            else if (node is SettingValueBase<PortableFontSpecifier> fontNode)
                return fontNode.Value.ToString();

            return base.NodeValueToString(node);
        }

        public override void TrySetNodeValue(IBoundSettingNode node, string value)
        {
            if (node is SettingValueBase<Color> brushNode)
            {
                var col = ParseColor(value);
                if (col != null)
                {
                    brushNode.Value = col.Value;
                    return;
                }
            }
            else if (node is SettingValueBase<PortableFontSpecifier> fontNode)
            {
                var fs = PortableFontSpecifier.TryParse(value);
                if (fs != null)
                {
                    fontNode.Value = fs.Value;
                    return;
                }
            }

            // Reached for node types other than color or font, and also when color or font text
            // fails to parse, so the base formatter decides what happens to that input.
            base.TrySetNodeValue(node, value);
        }
    }
}
