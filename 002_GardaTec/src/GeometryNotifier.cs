using System;

/// <summary>Something whose geometry (size, scale) can change; Invalidated tells the views that draw it.</summary>
public interface GeometryNotifier
{
	event EventHandler Invalidated;
}

/// <summary>
/// The kind of editing a structured editing context is opened for. The kinds are nested classes
/// (ErrorFixingContext...).
/// </summary>
public abstract partial class ConfigurationState
{
}
