/*
 * Adds padding, background, foreground, border brush and border thickness to
 * PortableSimpleControlWithChildren as styled properties. Each property is registered through
 * PropertyRegistrar with a name, a default and a HighlightFlags value. The matching CLR properties
 * read and write through PropertyAccessor, passing the static property field and this instance,
 * rather than calling GetValue or SetValue directly. As a result, any handling that
 * PropertyAccessor applies also covers code that sets these properties through the CLR accessors.
 */
using Avalonia;
using Avalonia.Media;

namespace Dravidor.GUI.Portable.Abstractions
{
    public class PortableAdvancedControl : PortableSimpleControlWithChildren
    {
        /// <summary>
        /// The defaults are a zero Thickness for padding and border thickness and null for every
        /// brush, so nothing is filled or stroked until a brush is set.
        /// </summary>
        public static readonly StyledProperty<Thickness> PaddingProperty = PropertyRegistrar<Thickness>.Register<PortableAdvancedControl>(nameof(Padding), new Thickness(), HighlightFlags.None);
        public static readonly StyledProperty<IBrush> BackgroundProperty = PropertyRegistrar<IBrush>.Register<PortableAdvancedControl>(nameof(Background), null, HighlightFlags.None);
        public static readonly StyledProperty<IBrush> ForegroundProperty = PropertyRegistrar<IBrush>.Register<PortableAdvancedControl>(nameof(Foreground), null, HighlightFlags.None);
        public static readonly StyledProperty<IBrush> BorderBrushProperty = PropertyRegistrar<IBrush>.Register<PortableAdvancedControl>(nameof(BorderBrush), null, HighlightFlags.None);
        /// <summary>
        /// Only this property registers highlight flags, combining Strikethrough and Border; the
        /// other four pass None.
        /// </summary>
        public static readonly StyledProperty<Thickness> BorderThicknessProperty = PropertyRegistrar<Thickness>.Register<PortableAdvancedControl>(nameof(BorderThickness), new Thickness(), HighlightFlags.Strikethrough | HighlightFlags.Border);

        public Thickness Padding { get => PropertyAccessor.GetPropertyValue<Thickness>(PaddingProperty, this); set => PropertyAccessor.SetPropertyValue<Thickness>(PaddingProperty, this, value); }
        public IBrush Background { get => PropertyAccessor.GetPropertyValue<IBrush>(BackgroundProperty, this); set => PropertyAccessor.SetPropertyValue<IBrush>(BackgroundProperty, this, value); }
        public IBrush Foreground { get => PropertyAccessor.GetPropertyValue<IBrush>(ForegroundProperty, this); set => PropertyAccessor.SetPropertyValue<IBrush>(ForegroundProperty, this, value); }
        public IBrush BorderBrush { get => PropertyAccessor.GetPropertyValue<IBrush>(BorderBrushProperty, this); set => PropertyAccessor.SetPropertyValue<IBrush>(BorderBrushProperty, this, value); }
        public Thickness BorderThickness { get => PropertyAccessor.GetPropertyValue<Thickness>(BorderThicknessProperty, this); set => PropertyAccessor.SetPropertyValue<Thickness>(BorderThicknessProperty, this, value); }

    }
}
