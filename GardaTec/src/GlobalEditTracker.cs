using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Documents;

/// <summary>
/// The global edit tracker: it follows the text of every file open in an editor, so searches and
/// the symbol index read the open text rather than the file on disk, and it counts the edits made
/// to them (EditGeneration), so views can tell whether anything was edited since they last looked.
/// </summary>
public class ISourceContextFactory : DocumentHostBase
{
	readonly List<Buffer> _Buffers = new List<Buffer>();
	int _EditGeneration;

	public ISourceContextFactory(SystematicScope node) : base(node)
	{
	}

	/// <summary>Raised after each edit of a tracked file.</summary>
	public event EventHandler Edited;

	/// <summary>Counts the edits of all tracked files.</summary>
	public int EditGeneration => _EditGeneration;

	/// <summary>Starts following the text of an open file until the result is disposed.</summary>
	public IAifFileBuffer CreateAiffBuffer(DocumentPath path, TextBuffer text)
	{
		var buffer = new Buffer(this, path, text);
		lock (_Buffers)
			_Buffers.Add(buffer);
		return buffer;
	}

	/// <summary>
	/// The open files under <paramref name="root"/> (all of them for an invalid root), with their
	/// text as it is in the editor; only the files edited since they were opened unless
	/// <paramref name="includeUnchanged"/>. Only files that take part in code intelligence (shown in
	/// an editor) count.
	/// </summary>
	public DocumentInfo[] GetDocuments(DocumentPath root, bool includeUnchanged)
	{
		Buffer[] buffers;
		lock (_Buffers)
			buffers = _Buffers.ToArray();
		return buffers.Where(b => b.Participates && (includeUnchanged || b.IsEdited) && IsUnder(b.Path, root))
			.Select(b => b.ToDocumentInfo())
			.ToArray();
	}

	static bool IsUnder(DocumentPath path, DocumentPath root)
	{
		if (!root.IsValid)
			return true;
		if (path == root)
			return true;
		var dir = root.FullPath?.TrimEnd('/', '\\');
		return dir != null && path.FullPath != null && path.FullPath.Length > dir.Length
			&& path.FullPath.StartsWith(dir, StringComparison.OrdinalIgnoreCase)
			&& (path.FullPath[dir.Length] == '/' || path.FullPath[dir.Length] == '\\');
	}

	/// <summary>The open files as the symbol index sees them when an operation starts.</summary>
	public IIndexContext CreateIndexContext() => new IndexContextSnapshot(GetDocuments(default(DocumentPath), true));

	/// <summary>The workspace was closed: the edits counted so far are forgotten.</summary>
	public void Reset()
	{
		lock (_Buffers)
			foreach (var buffer in _Buffers)
				buffer.IsEdited = false;
		_EditGeneration = 0;
	}

	void OnEdited()
	{
		System.Threading.Interlocked.Increment(ref _EditGeneration);
		Edited?.Invoke(this, EventArgs.Empty);
	}

	sealed class IndexContextSnapshot : IIndexContext
	{
		public IndexContextSnapshot(DocumentInfo[] documents) => OpenDocuments = documents;

		public DocumentInfo[] OpenDocuments { get; }
	}

	sealed class Buffer : IAifFileBuffer
	{
		readonly ISourceContextFactory _Owner;
		readonly TextBuffer _Text;
		DateTime _LastEdit = DateTime.Now;

		public Buffer(ISourceContextFactory owner, DocumentPath path, TextBuffer text)
		{
			_Owner = owner;
			Path = path;
			_Text = text;
			_Text.AddChangeHandler(OnTextChanged);
		}

		public DocumentPath Path { get; }
		public bool Participates { get; private set; }
		public bool IsEdited { get; set; }

		void OnTextChanged(object sender, TextDocumentEventArgs e)
		{
			if (!(e is TextChangeEventArgs))
				return;
			IsEdited = true;
			_LastEdit = DateTime.Now;
			_Owner.OnEdited();
		}

		public void ParticipateInCodeIntelligence(bool participate) => Participates = participate;

		public DocumentInfo ToDocumentInfo() => new DocumentInfo(new DocumentRecord(Path, DocumentFlags.None, _LastEdit), _Text.GetText());

		public void Dispose()
		{
			_Text.RemoveChangeHandler(OnTextChanged);
			lock (_Owner._Buffers)
				_Owner._Buffers.Remove(this);
		}
	}
}

/// <summary>The tracking of one open file's text by the global edit tracker; disposing ends it.</summary>
public interface IAifFileBuffer : IDisposable
{
	/// <summary>While true (the file is shown in an editor), searches and the symbol index read the file's text from the editor.</summary>
	void ParticipateInCodeIntelligence(bool participate);
}
