/*
 * Turns a status report and a boolean flag into one boolean for either of two parts of a status
 * control, selected by IsIconPart. For valid input the two parts always get opposite results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Data.Converters;
using System.Globalization;
using Dravidor.Core.Tools;

namespace Dravidor.GUI.Portable.Controls.Status
{
    public class StatusGUITypeConverter : IMultiValueConverter
    {
        /// <summary>
        /// Selects which of the two complementary results Convert returns.
        /// </summary>
        public bool IsIconPart { get; set; }

        public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
        {
            bool retval = false;
            // Any input other than exactly a StatusReport followed by a bool yields false,
            // whichever part is selected.
            if (values.Count() == 2)
            {
                StatusReport model = values[0] as StatusReport;
                if (model != null)
                {
                    if (values[1] is bool)
                    {
                        bool index = (bool)values[1];
                        bool haRelativeNotAbs = model.GetReportType() == Core.StatusReportType.Error;
                        // Example: an Error report with flag false gives false here and true for
                        // the other part. Every other combination reverses that.
                        if (IsIconPart)
                            retval = !haRelativeNotAbs || index;
                        else
                            retval = haRelativeNotAbs && !index;
                    }
                }
            }
            return retval;
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Conversion is one-way only.
            throw new NotSupportedException();
        }
    }
}
