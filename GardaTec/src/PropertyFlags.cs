using System;

/// <summary>
/// How a dependency property registered through DependencyPropertyBuilder behaves; the values are
/// those of FrameworkPropertyMetadataOptions, so the builder passes them on as they are.
/// </summary>
[Flags]
public enum PropertyFlags
{
	None = 0,
	AffectsMeasure = 0x1,
	AffectsRender = 0x10,
	BindsTwoWayByDefault = 0x100,
	BindsTwoWay = BindsTwoWayByDefault,
}
