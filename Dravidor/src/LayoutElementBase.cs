/*
 * Shared base for drawn layout elements: the element is its own Options, and arranging hands that
 * object to the layer slot with the destination layer, leaving Measure to subclasses.
 */
using Avalonia;
using Avalonia.Media;

public abstract class LayoutElementBase : PositionedVisualBase, IConfigurablePresenter, ILayoutPresenter
{
	private bool isSuppressed;

	private readonly ElementLayer destination;

	/// <summary>
	/// Stays at PresenterKind's default value unless set.
	/// </summary>
	private PresenterKind layoutKind;

	public bool IsSuppressed
	{
		get
		{
			return isSuppressed;
		}
		set
		{
			isSuppressed = value;
		}
	}

	public PositionedVisualBase Options => this;

	public ElementLayer Destination => destination;

	public PresenterKind LayoutKind
	{
		get
		{
			return layoutKind;
		}
		set
		{
			layoutKind = value;
		}
	}

	public LayoutElementBase(ElementLayer destination)
	{
		this.destination = destination;
	}

	public abstract Avalonia.Size Measure(Avalonia.Size clientSize);

	public virtual void ArrangeOnLayer(IEditorLineContext source, LayoutSlot layer)
	{
		layer.ApplyLayout(Options, Destination);
	}
}
