using DravidorDevTools.Documents;

namespace DravidorDevTools.FileFormats.TraceFiles
{
	/// <summary>
	/// Finds the source documents that recorded events refer to, for storing them with a trace.
	/// </summary>
	public interface ISourceDocumentProvider
	{
		string MapPath(string path);
		/// <summary>The document's path and, with load, its contents and a reader of its tokens.</summary>
		ResolvedSource ResolveDocument(DocumentPath path, string text, bool load);
		void ClearCache();
	}

	/// <summary>
	/// A source document as found for a trace: its path, its bytes, and a reader of its
	/// tokenized form, either of which may be missing.
	/// </summary>
	public class ResolvedSource
	{
		public DocumentPath Path;
		public byte[] Contents;
		public ITraceReadResult Reader;
	}
}

/// <summary>
/// Data read for a trace; null while the read has not finished or when it failed.
/// </summary>
public interface ITraceReadResult
{
	byte[] GetData();
}
