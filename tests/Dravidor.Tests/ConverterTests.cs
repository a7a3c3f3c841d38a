using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Dravidor.GUI.Portable.Converters;
using Xunit;

namespace Dravidor.Tests
{
    public class ConverterTests
    {
        static object Pick(bool gated, params object[] values)
            => new ConditionalBrushSelector { IsGated = gated }.Convert(new List<object>(values), typeof(IBrush), null, null);

        [Fact]
        public void BrushSelectorTakesTheBrushOfTheLastSetFlagAndTheDefaultWhileTheGateIsShut()
        {
            IBrush normal = Brushes.Blue, hover = Brushes.Red, pushed = Brushes.Green;
            // Flags (pointer over, pressed), then the default and one brush a flag, then the gate.
            Assert.Same(normal, Pick(true, false, false, normal, hover, pushed, true));
            Assert.Same(hover, Pick(true, true, false, normal, hover, pushed, true));
            Assert.Same(pushed, Pick(true, true, true, normal, hover, pushed, true));
            Assert.Same(normal, Pick(true, true, true, normal, hover, pushed, false));
            // Without a default brush, nothing set leaves the property unset.
            Assert.Same(AvaloniaProperty.UnsetValue, Pick(false, false, hover));
        }

        [Fact]
        public void MultiVisibilityModesCombineTheFlags()
        {
            bool Convert(MultiVisibilityConverter.MultiVisibilityMode mode, params object[] values)
                => (bool)new MultiVisibilityConverter { ConversionMode = mode }.Convert(new List<object>(values), typeof(bool), null, null);

            Assert.True(Convert(MultiVisibilityConverter.MultiVisibilityMode.AllMatch, true, true));
            Assert.False(Convert(MultiVisibilityConverter.MultiVisibilityMode.AllMatch, true, false));
            Assert.True(Convert(MultiVisibilityConverter.MultiVisibilityMode.FirstOrAllOthersMatch, true, false));
            Assert.True(Convert(MultiVisibilityConverter.MultiVisibilityMode.FirstOrAllOthersMatch, false, true, true));
            Assert.False(Convert(MultiVisibilityConverter.MultiVisibilityMode.FirstAndAnyOthersMatch, false, true));
            Assert.True(Convert(MultiVisibilityConverter.MultiVisibilityMode.FirstAndAnyOthersMatch, true, false, true));
        }
    }
}
