/// <summary>
/// Content of a tooltip popup over the editor; the editor asks it to take the editor's popup style
/// when it has none of its own.
/// </summary>
public interface IEditorPopup
{
	void ApplyDefaultStyle();
}
