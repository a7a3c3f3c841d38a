using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.FileFormats.TraceFiles;

namespace DravidorDevTools.Debugging.Tracing
{
	/// <summary>
	/// The tracepoints whose events a step through a trace stops at (the tracepoint list's
	/// First/Previous/Next/Last event of the selected tracepoints).
	/// </summary>
	public abstract class TracepointEventSet
	{
		/// <summary>Whether the event was reported by a tracepoint of the set.</summary>
		public abstract bool Contains(ITraceEvent traceEvent);

		/// <summary>The events of any of the given tracepoints.</summary>
		public class Union : TracepointEventSet
		{
			readonly HashSet<CodedTracepoint.RuntimeState> _Tracepoints;

			public Union(IEnumerable<CodedTracepoint.RuntimeState> tracepoints)
			{
				_Tracepoints = new HashSet<CodedTracepoint.RuntimeState>(tracepoints.Where(t => t != null));
			}

			public override bool Contains(ITraceEvent traceEvent)
			{
				var state = traceEvent?.Tracepoint?.LogicalTracepoint?.ToCodedTracepoint()?.TryGetRuntimeProperties();
				return state != null && _Tracepoints.Contains(state);
			}
		}
	}
}
