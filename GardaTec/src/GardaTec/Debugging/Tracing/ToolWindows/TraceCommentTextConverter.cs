using System;
using System.Linq;
using DravidorDevTools.Debugging.Tracing.Annotations;

namespace GardaTec.Debugging.Tracing.ToolWindows
{
	/// <summary>
	/// The text of a saved comment as the WPF pages show it: the AI's reply of each step (its
	/// description when it gave none), one paragraph a step. The comment viewer with links
	/// (StructuredTraceCommentViewer) needs the editor of a WPF library that is not in the build.
	/// </summary>
	public class TraceCommentTextConverter : System.Windows.Data.IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var steps = (value as TraceComment)?.GetControlSteps();
			return steps == null ? null : string.Join("\n\n", steps.Select(s => string.IsNullOrEmpty(s.RawAIReply) ? s.Description : s.RawAIReply));
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
