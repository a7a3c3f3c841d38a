using DravidorDevTools.Documents;
using Dravidor.IDE.Framework.Languages;

namespace Dravidor.IDE.Framework.ProjectSystem
{
	/// <summary>
	/// The view state of a document that the workspace keeps between sessions: where it was
	/// scrolled to, where the caret was, and which regions and outline nodes were collapsed.
	/// </summary>
	public struct PersistentDocumentState
	{
		public string FullPath;
		public int FirstVisibleLine;
		public int CaretLine;
		public int CaretOffset;
		public CollapsibleRegionState[] CollapsibleRegions;
		public OutlineNodeState[] OutlineNodes;

		public PersistentDocumentState(DocumentPath path, int firstVisibleLine, int caretLine, int caretOffset)
		{
			FullPath = path.FullPath;
			FirstVisibleLine = firstVisibleLine;
			CaretLine = caretLine;
			CaretOffset = caretOffset;
			CollapsibleRegions = null;
			OutlineNodes = null;
		}

		public DocumentPath Path => new DocumentPath(FullPath);

		public override string ToString() => $"{FullPath} ({CaretLine + 1}:{CaretOffset + 1})";
	}
}
