using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

/// <summary>
/// Derives from Layoutable to reach its protected static AffectsMeasure, AffectsArrange and
/// AffectsRender.
/// </summary>
public class PropertyRegistrar<T> : Layoutable
{
	public static StyledProperty<T> RegisterAffectingProperty<TControl>(string name, T defaultValue = default, HighlightFlags options = HighlightFlags.None)
		where TControl : Layoutable
	{
		// Underline selects TwoWay default binding, while Strikethrough, Border and Shadow
		// invalidate measure, render and arrange respectively.
		var isTwoWay = (options & HighlightFlags.Underline) != 0;
		var ret = AvaloniaProperty.Register<TControl, T>(name, defaultValue, false,
			isTwoWay ? Avalonia.Data.BindingMode.TwoWay : Avalonia.Data.BindingMode.OneWay);

		if ((options & HighlightFlags.Strikethrough) != 0)
			AffectsMeasure<TControl>(ret);

        if ((options & HighlightFlags.Border) != 0)
            AffectsRender<TControl>(ret);

        if ((options & HighlightFlags.Shadow) != 0)
			AffectsArrange<TControl>(ret);
		return ret;
	}

	public static StyledProperty<T> Register<TControl>(string name, T defaultValue = default, HighlightFlags options = HighlightFlags.None)
		where TControl : Layoutable => RegisterAffectingProperty<TControl>(name, defaultValue, options);

	public static StyledProperty<T> RegisterSimpleProperty<TObject>(string name, T defaultValue = default)
		where TObject : AvaloniaObject
	{
		return AvaloniaProperty.Register<TObject, T>(name, defaultValue, false,
			Avalonia.Data.BindingMode.OneWay);
	}
}
