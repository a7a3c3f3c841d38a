using System;
using Dravidor.Core.Tools;

/// <summary>The points of a graph series, prepared for one scale (data units per view unit).</summary>
public interface IGeometry
{
	bool IsEmpty();
	/// <summary>The range of the values between min and max (data units), or null when there are none.</summary>
	ValueRange? FindRange(double min, double max);
}

/// <summary>The build target a document belongs to, as the stack window shows it: its name and icon (both null when none is known).</summary>
public class TargetInfo
{
	readonly string _Description;
	readonly Enum _Icon;

	public TargetInfo(string description, Enum icon)
	{
		_Description = description;
		_Icon = icon;
	}

	public string GetDescription() => _Description;
	public Enum GetIcon() => _Icon;
}

/// <summary>The symbol index, as the search results and the symbol windows query it.</summary>
public interface IIndexService
{
}

/// <summary>
/// A set of symbols that a search session produced and the symbol windows show in place of the
/// index, until it is invalidated.
/// </summary>
public interface IndexSource : ISymbolSet
{
	bool IsActive();
	void AddInvalidatedHandler(EventHandler handler);
	void RemoveInvalidatedHandler(EventHandler handler);
}

/// <summary>The page or node that hosts an editor container or a provider of settings nodes.</summary>
public interface IContextMenu
{
}

/// <summary>A holder of editing parameters that counts their changes, so a document can tell that it must read them again.</summary>
public interface EditingParameterHolder<T>
{
	int Generation { get; }
}

/// <summary>The workspace's registry of the AI sessions that augment the open documents' outlines.</summary>
public interface AugmentationRegistry
{
	/// <summary>Adds the session's augmentations to the open documents; disposing the result removes them.</summary>
	IDisposable Register(IAiSessionHost provider);
}

/// <summary>Marks a method that registrations reach from any thread while the IDE starts; its owner serializes the calls.</summary>
[AttributeUsage(AttributeTargets.Method)]
public class SynchronizedAttribute : Attribute
{
}
