using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;

/// <summary>Where an AI edit was started: the file and the position (the caret, or the edited scope's location).</summary>
public class EditCursor
{
	readonly DocumentPath _File;
	readonly SourceCoordinates _Position;

	public EditCursor(DocumentPath file, SourceCoordinates position)
	{
		_File = file;
		_Position = position;
	}

	public DocumentPath GetFilePath() => _File;

	/// <summary>The position the edit is anchored at.</summary>
	public SourceCoordinates GetPointcutLocation() => _Position;

	public override string ToString() => _File.FileName + ":" + (_Position.Line + 1);
}

/// <summary>
/// A document opened for a structural edit (an AI editing session's view of one file): it applies
/// the session's coarse edits as a change set under review, takes checkpoints to revert to, and
/// belongs to its owner until disposed.
/// </summary>
public interface EditPatchResult : System.IDisposable
{
	/// <summary>The document is busy: a background operation is changing it.</summary>
	bool IsBusy { get; }

	Changeset ApplyStructuralEdit(DravidorDevTools.Parsing.SemanticOutline.TextEditCollection content, DravidorDevTools.Parsing.SemanticOutline.RootedSemanticOutlineNode[] outline);

	DravidorDevTools.Parsing.SemanticOutline.StructurallyEditableDocumentCheckpoint CreateCheckpoint(CheckpointParts parts);

	void EnterEditMode();

	void ExitEditMode();

	/// <summary>The document's text was put back (e.g. a step was reverted): it is parsed again.</summary>
	void Refresh();

	/// <summary>No change of the document's review is still waiting for a decision.</summary>
	bool IsFullyReviewed();

	/// <summary>Closes the document's window (a temporary file of the session).</summary>
	void Close();
}
