/*
 * Two one-way WPF multi-value converters for trace event rows, and ConvertBack throws in both. The
 * first turns an event's processing or target timestamp into text, either absolute or measured
 * from a reference event. The second shows a marker only when the first event's iteration number
 * is greater than the second's.
 */
using Dravidor.Core.Tools;
using DravidorDevTools;
using DravidorDevTools.FileFormats.TraceFiles;
using System;
using System.Diagnostics.Contracts;
using System.Windows;

namespace GardaTec.Debugging.Tracing.ToolWindows
{
    public class TraceTimestampConverter : System.Windows.Data.IMultiValueConverter
    {
        /// <summary>
        /// The inputs are read by position: event, reference event, timestamp format, ticks per
        /// second, relative flag and current event. A missing or mistyped entry becomes null or the
        /// type's default.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var e = values.TryGet(0) as ITraceEvent;
            var delta = values.TryGet(1) as ITraceEvent;
            TracepointTimestampFormat format = (values.TryGet(2) as TracepointTimestampFormat?).GetValueOrDefault();
            long ticksPerSecond = (values.TryGet(3) as long?).GetValueOrDefault();
            bool useRelative = (values.TryGet(4) as bool?).GetValueOrDefault();
            var currentEvent = values.TryGet(5) as ITraceEvent;

            // In relative mode the current event replaces the reference event, so every timestamp
            // is measured from it.
            if(useRelative)
                delta = currentEvent;
            if(e == null)
                return null;

            bool hasDelta = delta != null;

            // When the event is the reference event itself, its timestamp text is just "T".
            if(delta == e)
                return "T";

            // In absolute mode a leading '+' is dropped. With a reference event the text gets a
            // "T" prefix, so "x" becomes "T+x" and "-x" becomes "T-x".
            string ReformatDelta(string source)
            {
                if (!useRelative)
                    source = source.TrimStart('+');

                if (hasDelta && !useRelative)
                {
                    if (source.StartsWith("-"))
                        return "T" + source;
                    else
                        return "T+" + source;
                }

                return source;
            }

            TimeSpan ts;
            long ticks;
            switch (format)
            {
                case TracepointTimestampFormat.ProcessingTimestamps:
                    // With no reference event, zero is subtracted, so the absolute processing
                    // timestamp is shown.
                    ts = e.ProcessingTimestamp - ((delta == null) ? new TimeSpan(0) : delta.ProcessingTimestamp);
                    return ReformatDelta(ts.TotalSeconds.PreciseTimeSpanToString());
                default:
                // Formats not listed fall through to target-time handling. An event with a target
                // timestamp of 0 gets no text.
                case TracepointTimestampFormat.TargetTime:
                    if(e.TargetTimestamp == 0)
                        return null;
                    // Example: target 1500 and reference 1000 give 500 ticks. With 1000 ticks per
                    // second that is 0.5 seconds; with ticks per second at 0, or in a
                    // non-TargetTime format, it shows as a tick count with " ticks".
                    ticks = (long)e.TargetTimestamp - (delta != null ? (long)delta.TargetTimestamp : 0);
                    if(format == TracepointTimestampFormat.TargetTime && ticksPerSecond > 0)
                        return ReformatDelta(((double)ticks / ticksPerSecond).PreciseTimeSpanToString());
                    else
                        return ReformatDelta(ticks.ToTicksString(true) + " ticks");
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class TraceRestartGenerationVisibilityConverter : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var e = values.TryGet(0) as IGUIAwareTraceEvent;
            var delta = values.TryGet(1) as IGUIAwareTraceEvent;
            // Stays collapsed unless both events are present and the first has the higher
            // iteration number.
            return (e != null && delta != null && e.GetIterationNumber() > delta.GetIterationNumber()) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
