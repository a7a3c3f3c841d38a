using System;
using Dravidor.Core.Tools;
using DravidorDevTools.Parsing.SemanticOutline;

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

/// <summary>The layout of an editor's document (its sessions and views), as the document presenter hands it on.</summary>
public interface IEditorLayout
{
}

/// <summary>The host of the workspace's documents (the document manager).</summary>
public interface IDocumentHost2
{
}

/// <summary>Something that carries the context of a document for the AI assistant (a document session, an outline host, a review).</summary>
public interface IContextSource
{
}

/// <summary>A source of items that a filter can be applied to.</summary>
public interface IFilterSource
{
}

/// <summary>A request for a command that the parser host runs.</summary>
public interface CommandRequest
{
}

/// <summary>Something that provides the project items of a document.</summary>
public interface IItemProviderBase
{
}

/// <summary>A notifiable object that wants to hear when the text it spans changes.</summary>
public interface IChangeNotificationConsumer
{
}

/// <summary>The files an AI session changed, which the workspace's file tree can be filtered to.</summary>
public class FileFilterSource
{
	readonly ChangedFileEntry[] _Files;

	public FileFilterSource(ChangedFileEntry[] files)
	{
		_Files = files;
	}

	public ChangedFileEntry[] ModifiedFiles() => _Files;
}

/// <summary>Where a step through a recorded trace goes; the default: to the next (or previous) event.</summary>
public enum TraceNavigationTarget
{
	AnyEvent,
}

/// <summary>Marks a member that is shown only when its feature is enabled.</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
public class FeatureFlagAttribute : Attribute
{
}

/// <summary>Marks a document view class that the view registry picks for the documents its type argument describes.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class ViewForAttribute : Attribute
{
}

/// <summary>Which memory a recording job reads along with the values it records.</summary>
public abstract class ByteInfo
{
	/// <summary>The memory the values point to, followed through Depth levels of pointers.</summary>
	public class Recursive : ByteInfo
	{
		public Recursive(int depth)
		{
			Depth = depth;
		}

		public int Depth { get; }
	}
}

/// <summary>The brushes of a set of theme colours, one for each value of an enum (e.g. the underline styles).</summary>
public interface MruBrushDispenser<T>
{
	Avalonia.Media.IBrush GetBrush(T value);
}
