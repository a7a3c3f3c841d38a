/*
 * Adapts an Avalonia control to the editor's layout presenter interface. Measuring calls the
 * control's own Measure and returns its DesiredSize. Arranging hands the control itself to the
 * layer slot with the stored destination layer.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Dravidor.GUI.Portable.AdvancedEditor;

public class ControlLayoutElement<T> : ILayoutPresenter, IEditorAttachable where T : Control
{
	private T control;

	private readonly PresenterKind kind;

	private readonly ElementLayer destination;

	public Control Control => this.control;

	public PresenterKind LayoutKind => this.kind;

	public ElementLayer Destination => this.destination;

	public ControlLayoutElement(ElementLayer destination, T control, PresenterKind kind = PresenterKind.Inline)
	{
		this.destination = destination;
		this.control = control;
		this.kind = kind;
	}

	public void ArrangeOnLayer(IEditorLineContext source, LayoutSlot layer)
	{
		layer.ApplyLayout(this.control, this.Destination);
	}

	public Avalonia.Size Measure(Avalonia.Size clientSize)
	{
		control.Measure(clientSize);
		return control.DesiredSize;
	}

	/// <summary>
	/// No cleanup is done when the element leaves the editor.
	/// </summary>
	public void OnRemovedFromEditor()
	{
	}
}
