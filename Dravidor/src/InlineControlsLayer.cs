/// <summary>
/// A layer that hosts inline elements.
/// </summary>
internal interface ILayerHost : ElementLayer
{
	bool Accepts(IInlineLayoutElement element);
	void SetGeneration(int? generation);
}

internal interface IInlineLayoutElement : ILayoutElement
{
	int LastLayoutGeneration { get; set; }
	ILayoutPresenter Presenter { get; }
	/// <summary>
	/// The bool result reports whether the element ended up attached to its destination layer.
	/// </summary>
	bool EnsureIsAttachedToDestination();
	bool IsBroken { get; }
	/// <summary>
	/// These are settable, so layout writes the element's x offset, sub-line when wrapped, and
	/// width into it.
	/// </summary>
	int InlineX { get; set; }
	int SubLineIfWrapped { get; set; }
	int InlineWidth { get; set; }
	void DetachFromElement();
}
