using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Debugging.Tracing.Annotations;

namespace DravidorDevTools.Debugging.Tracing.Annotations
{
	/// <summary>
	/// One step that the AI assistant took while it controlled the debugger: what it said it was
	/// doing, in which frame, and its reply.
	/// </summary>
	public class AIControlStepSummary
	{
		public AIControlStepSummary(string description, int frameIndex)
		{
			Description = description;
			FrameIndex = frameIndex;
		}

		public string Description { get; }
		public int FrameIndex { get; }
		/// <summary>The AI's reply for the step, as it wrote it; null when there was none.</summary>
		public string RawAIReply { get; set; }
	}

	/// <summary>
	/// Splits an AI reply into its parts (paragraphs separated by empty lines) so a comment viewer
	/// can show and highlight them. Parts that several replies repeat are shown once.
	/// </summary>
	public class ControlStepSummaryParser
	{
		public ControlStepSummaryParser(string reply)
		{
			if (string.IsNullOrWhiteSpace(reply))
				throw new FormatException("The reply is empty");
			var lines = reply.Replace("\r\n", "\n").Split('\n');
			var ranges = new List<Range>();
			var current = new List<string>();
			foreach (var line in lines.Append(""))
			{
				if (line.Trim().Length == 0)
				{
					if (current.Count > 0)
						ranges.Add(new Range(string.Join("\n", current)));
					current.Clear();
				}
				else
					current.Add(line);
			}
			Ranges = ranges.ToArray();
		}

		ControlStepSummaryParser(Range[] ranges) => Ranges = ranges;

		public Range[] Ranges { get; }

		/// <summary>A summary of one part holding the whole reply, for replies that cannot be split.</summary>
		public static ControlStepSummaryParser SynthesizeMonolithic(string reply) => new ControlStepSummaryParser(new[] { new Range(reply ?? "") });

		/// <summary>
		/// The parts of all summaries and the additional ranges, in order, each text once.
		/// </summary>
		public static ControlStepSummaryParser MergeUnique(List<ControlStepSummaryParser> summaries, Range[] additionalRanges)
		{
			var seen = new HashSet<string>();
			var ranges = (summaries ?? new List<ControlStepSummaryParser>()).SelectMany(s => s.Ranges)
				.Concat(additionalRanges ?? Array.Empty<Range>())
				.Where(r => seen.Add(r.GetRawText()))
				.ToArray();
			return new ControlStepSummaryParser(ranges);
		}

		public class Range
		{
			readonly string _Text;

			public Range(string text) => _Text = text;

			public string GetRawText() => _Text;
		}

		/// <summary>
		/// Gives an editor the lines where each part of a summary starts, so its view can mark them.
		/// </summary>
		public class AITagProvider
		{
			public int[] RangeStartLines { get; private set; } = Array.Empty<int>();

			public event EventHandler Changed;

			/// <summary>
			/// Takes the parts of the summary whose text the document is about to show, joined by
			/// line breaks.
			/// </summary>
			public void Update(ControlStepSummaryParser summary)
			{
				var starts = new List<int>();
				int line = 0;
				foreach (var range in summary?.Ranges ?? Array.Empty<Range>())
				{
					starts.Add(line);
					line += range.GetRawText().Split('\n').Length;
				}
				RangeStartLines = starts.ToArray();
				Changed?.Invoke(this, EventArgs.Empty);
			}
		}
	}
}

/// <summary>
/// The comment attached to a recorded event: the AI's control steps and ranges of text that
/// were added to it later.
/// </summary>
public class TraceComment
{
	readonly AIControlStepSummary[] _Steps;
	readonly ControlStepSummaryParser.Range[] _AdditionalRanges;

	public TraceComment(AIControlStepSummary[] steps, ControlStepSummaryParser.Range[] additionalRanges)
	{
		_Steps = steps ?? Array.Empty<AIControlStepSummary>();
		_AdditionalRanges = additionalRanges ?? Array.Empty<ControlStepSummaryParser.Range>();
	}

	public AIControlStepSummary[] GetControlSteps() => _Steps;
	public ControlStepSummaryParser.Range[] GetAdditionalDynamicRanges() => _AdditionalRanges;
}
