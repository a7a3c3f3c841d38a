/*
 * Converters that map trace events to a line selection state and to their annotations, plus plain
 * holders for timeline preferences.
 */
using Dravidor.Core.Tools;
using DravidorDevTools;
using DravidorDevTools.Debugging;
using DravidorDevTools.FileFormats.TraceFiles;
using System;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Windows;

namespace GardaTec.Debugging.Tracing.ToolWindows
{
    public class TraceEventSelectionConverter : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A missing event gets serial -1, so two missing events compare equal and give Drill.
            // Equal real serials give CurrentPhysical, and any mismatch gives None.
            var a = (values.TryGet(0) as ITraceEvent)?.SerialNumber ?? -1;
            var b = (values.TryGet(1) as ITraceEvent)?.SerialNumber ?? -1;

            if(a != b)
                return ObservableLineExecutionState.None;
            if(a < 0)
                return ObservableLineExecutionState.Drill;
            else
                return ObservableLineExecutionState.CurrentPhysical;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    [PreferencePage("Debugger\\Timeline")]
    public class GlobalTimelinePreferences
    {
        /// <summary>
        /// Default comment popup size, 600 by 400.
        /// </summary>
        public int CommentPopupWidth = 600;
        public int CommentPopupHeight = 400;
    }
    public class WorkspaceLevelTimelinePreferences
    {
        public long TicksPerSecond;
        public bool UseRelativeTimestamps;
        public TracepointTimestampFormat TimestampFormat;
    }

    public class TraceAnnotationConverter : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var arg = values.TryGet(0) as ITraceEvent;
            var annotations = values.TryGet(1) as IAnnotationLoader;
            // The annotation is looked up by the event's serial number, and the result is null if
            // either input is missing.
            return (arg != null && annotations != null) ? annotations.TryGetAnnotationForEvent(arg.SerialNumber) : null;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
