using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using DravidorDevTools.Debugging.Tracing.Annotations;

namespace DravidorDevTools.FileFormats.TraceFiles
{
	/// <summary>
	/// The file of a recorded debug session (.dbgsession): a zip archive with one entry a part.
	/// RecordedTraceEvents writes it when the session ends, SavedTraceFile reads it. The parts, each written
	/// with a BinaryWriter (a null string is a false flag, else true and the string):
	/// <list type="bullet">
	/// <item>"userheader": the bytes the user may change later (bit 0 of the first: kept from cleanup).</item>
	/// <item>"tracepoints": the groups (kind, scope, ID, title, icon), then the tracepoints (group,
	/// file and line, name, the schema chunk that TracepointSchemaFactory reads).</item>
	/// <item>"events": each event's tracepoint, icon, text, timestamp, flags, depth and data.</item>
	/// <item>"documents": each stored source document's path and contents (or none).</item>
	/// <item>"annotations": the annotation sets (report, comments, memory ranges).</item>
	/// <item>the streams that the TraceBeingSaved handlers write, by their extension (".binary":
	/// the address index, ".expindex": the expression index, "vars": the live watches).</item>
	/// </list>
	/// </summary>
	static class TraceFileFormat
	{
		public const string UserHeader = "userheader", Tracepoints = "tracepoints", Events = "events", Documents = "documents", Annotations = "annotations";

		/// <summary>The schema chunk's first byte: no schema, a debug-stop event.</summary>
		const byte NoSchema = 0, DebugEventSchema = 2;

		public static void WritePart(ZipArchive archive, string name, Action<BinaryWriter> write)
		{
			using (var writer = new BinaryWriter(archive.CreateEntry(name).Open(), Encoding.UTF8))
				write(writer);
		}

		/// <summary>Replaces a part in a saved file.</summary>
		public static void ReplacePart(string path, string name, Action<BinaryWriter> write)
		{
			using (var archive = ZipFile.Open(path, ZipArchiveMode.Update))
			{
				archive.GetEntry(name)?.Delete();
				WritePart(archive, name, write);
			}
		}

		/// <summary>Every part of a saved file, unpacked.</summary>
		public static Dictionary<string, byte[]> ReadParts(string path)
		{
			var parts = new Dictionary<string, byte[]>();
			using (var archive = ZipFile.OpenRead(path))
			{
				foreach (var entry in archive.Entries)
					parts[entry.FullName] = Unpack(entry);
			}
			return parts;
		}

		/// <summary>One part of a saved file, or null when the file has none.</summary>
		public static byte[] ReadPart(string path, string name)
		{
			using (var archive = ZipFile.OpenRead(path))
				return archive.GetEntry(name) is ZipArchiveEntry entry ? Unpack(entry) : null;
		}

		static byte[] Unpack(ZipArchiveEntry entry)
		{
			using (var stream = entry.Open())
			using (var data = new MemoryStream())
			{
				stream.CopyTo(data);
				return data.ToArray();
			}
		}

		public static void WriteText(this BinaryWriter writer, string text)
		{
			writer.Write(text != null);
			if (text != null)
				writer.Write(text);
		}

		public static string ReadText(this BinaryReader reader) => reader.ReadBoolean() ? reader.ReadString() : null;

		public static void WriteBytes(this BinaryWriter writer, byte[] data)
		{
			writer.Write(data?.Length ?? -1);
			if (data != null)
				writer.Write(data);
		}

		public static byte[] ReadBytes(this BinaryReader reader)
		{
			int length = reader.ReadInt32();
			return length < 0 ? null : reader.ReadBytes(length);
		}

		/// <summary>The schema chunk of a tracepoint, as TracepointSchemaFactory.ReadSchema reads it.</summary>
		public static byte[] WriteSchema(object schema)
		{
			using (var data = new MemoryStream())
			{
				using (var writer = new BinaryWriter(data, Encoding.UTF8, true))
					writer.Write(schema is TraceSchema ? DebugEventSchema : NoSchema);
				return data.ToArray();
			}
		}

		public static void WriteAnnotationSets(BinaryWriter writer, RecordedEventAnnotationCollection[] sets)
		{
			writer.Write(sets.Length);
			foreach (var set in sets)
			{
				writer.WriteText(set.PrimaryReport);
				writer.Write(set.Comments.Count);
				foreach (var comment in set.Comments)
				{
					writer.Write(comment.Key);
					writer.Write(comment.Value.GetControlSteps().Length);
					foreach (var step in comment.Value.GetControlSteps())
					{
						writer.WriteText(step.Description);
						writer.Write(step.FrameIndex);
						writer.WriteText(step.RawAIReply);
					}
					writer.Write(comment.Value.GetAdditionalDynamicRanges().Length);
					foreach (var range in comment.Value.GetAdditionalDynamicRanges())
						writer.WriteText(range.GetRawText());
				}
				writer.Write(set.MemoryRanges.Count);
				foreach (var range in set.MemoryRanges)
				{
					writer.Write(range.Address.HasValue);
					writer.Write(range.Address ?? 0);
					writer.Write(range.ElementSize);
				}
			}
		}

		public static RecordedEventAnnotationCollection[] ReadAnnotationSets(BinaryReader reader)
		{
			var sets = new RecordedEventAnnotationCollection[reader.ReadInt32()];
			for (int i = 0; i < sets.Length; i++)
			{
				var set = sets[i] = new RecordedEventAnnotationCollection { PrimaryReport = reader.ReadText() };
				for (int count = reader.ReadInt32(); count > 0; count--)
				{
					int eventNumber = reader.ReadInt32();
					var steps = new AIControlStepSummary[reader.ReadInt32()];
					for (int j = 0; j < steps.Length; j++)
						steps[j] = new AIControlStepSummary(reader.ReadText(), reader.ReadInt32()) { RawAIReply = reader.ReadText() };
					var ranges = new ControlStepSummaryParser.Range[reader.ReadInt32()];
					for (int j = 0; j < ranges.Length; j++)
						ranges[j] = new ControlStepSummaryParser.Range(reader.ReadText());
					set.Comments[eventNumber] = new TraceComment(steps, ranges);
				}
				for (int count = reader.ReadInt32(); count > 0; count--)
				{
					bool hasAddress = reader.ReadBoolean();
					ulong address = reader.ReadUInt64();
					set.MemoryRanges.Add(new RecordedEventAnnotationCollection.EvaluatedMemoryRangeRecord(hasAddress ? address : null, reader.ReadInt32()));
				}
			}
			return sets;
		}
	}
}
