using System;
using System.Text;
using Dravidor.Core;

namespace Dravidor.Core.Tools
{
    /// <summary>
    /// An immutable status message: its kind, text, the progress of the work it reports (a
    /// negative progress means unknown), and optional details computed on demand.
    /// </summary>
    public class StatusReport
    {
        readonly Func<string> _details;

        public StatusReportType Type { get; }
        public string Text { get; }
        /// <summary>From 0 to 1; negative while the amount of work is unknown.</summary>
        public double Progress { get; }
        public Exception Exception { get; }
        /// <summary>An object attached to the report by its maker, such as the reply that an error came with.</summary>
        public object ExtraObject { get; }

        public StatusReport(string text, double progress)
        {
            Type = StatusReportType.InProgress;
            Text = text;
            Progress = progress;
        }

        public StatusReport(string text, int done, int total)
            : this(text, total > 0 ? Math.Min(1.0, (double)done / total) : -1)
        {
        }

        public StatusReport(StatusReportType type, string text, Func<string> details = null, object extraObject = null)
        {
            Type = type;
            Text = text;
            Progress = -1;
            _details = details;
            ExtraObject = extraObject;
        }

        public StatusReport(Exception ex, object extraObject = null)
            : this(StatusReportType.Error, GetInnermostException(ex)?.Message, () => FormatExceptionChain(ex, null), extraObject)
        {
            Exception = ex;
        }

        public bool IsIndeterminate => Progress < 0;
        public bool HasDetails => _details != null;
        public string Details => _details?.Invoke();

        public StatusReportType GetReportType() => Type;

        public string ToDisplayText()
        {
            switch (Type)
            {
                case StatusReportType.Error:
                    return "Error: " + Text;
                case StatusReportType.Warning:
                    return "Warning: " + Text;
                case StatusReportType.InProgress when Progress >= 0:
                    return $"{Text} ({Progress * 100:F0}%)";
                default:
                    return Text;
            }
        }

        public override string ToString() => ToDisplayText();

        /// <summary>The text of the report followed by its details, when it has them.</summary>
        public string Format()
        {
            var details = Details;
            return string.IsNullOrEmpty(details) ? ToDisplayText() : ToDisplayText() + "\n\n" + details;
        }

        public static bool AreEqual(StatusReport a, StatusReport b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (a == null || b == null)
                return false;
            return a.Type == b.Type && a.Text == b.Text && a.Progress == b.Progress && ReferenceEquals(a.Exception, b.Exception);
        }

        public static Exception GetInnermostException(Exception ex)
        {
            while (ex?.InnerException != null)
                ex = ex.InnerException;
            return ex;
        }

        /// <summary>
        /// The exception chain as text, outermost first, each with its type, message and stack.
        /// </summary>
        public static string FormatExceptionChain(Exception ex, string heading)
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(heading))
                sb.AppendLine(heading);
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e != ex)
                    sb.AppendLine("---- inner exception ----");
                sb.AppendLine(e.GetType().FullName + ": " + e.Message);
                if (e.StackTrace != null)
                    sb.AppendLine(e.StackTrace);
            }
            return sb.ToString();
        }

        /// <summary>
        /// A crash report: the version and time, then the exception chain.
        /// </summary>
        public static string Format(Exception ex, string version)
            => FormatExceptionChain(ex, $"Version: {version}\r\nTime: {DateTime.Now:u}");
    }
}
