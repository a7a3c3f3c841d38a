using System;

namespace DravidorDevTools.Documents
{
	/// <summary>What is known of a stored document: its path, its flags and when it was last written.</summary>
	public class DocumentRecord
	{
		public DocumentRecord(DocumentPath path, DocumentFlags flags, DateTime modifiedTime)
		{
			Path = path;
			Flags = flags;
			ModifiedTime = modifiedTime;
		}

		public DocumentPath Path { get; }
		public DocumentFlags Flags { get; }
		public DateTime ModifiedTime { get; }

		public override string ToString() => Path.ToString();
	}

	[Flags]
	public enum DocumentFlags
	{
		None = 0,
	}

	/// <summary>
	/// A document read from storage: its record and its text. The default value, with no text,
	/// stands for no document (the queues hand it out when they are done).
	/// </summary>
	public struct DocumentInfo
	{
		public DocumentInfo(DocumentRecord record, string text)
		{
			Record = record;
			Text = text;
		}

		public DocumentRecord Record { get; }
		public string Text { get; }
		public string Contents => Text;

		public DocumentPath GetPath() => Record?.Path ?? default(DocumentPath);
	}
}
