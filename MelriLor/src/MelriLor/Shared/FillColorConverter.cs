using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace MelriLor.Shared;

/// <summary>
/// Fills a loading stage's gear once the stage is loaded. Takes the stage's IsLoaded and the
/// brush to fill with; a stage not yet loaded is left transparent, showing only its outline.
/// </summary>
public class FillColorConverter : IMultiValueConverter
{
	public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
	{
		if (values.Count > 1 && values[0] is true && values[1] is IBrush brush)
			return brush;
		return Brushes.Transparent;
	}
}
