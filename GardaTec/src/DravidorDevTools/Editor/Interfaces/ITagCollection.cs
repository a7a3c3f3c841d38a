using System;
using Dravidor.GUI.Portable.AdvancedEditor;

namespace DravidorDevTools.Editor.Interfaces
{
	/// <summary>
	/// Highlighted blocks of a document (search results, changed lines, underlines) that the
	/// editor and its scroll bar mark: Dravidor's highlight document under the name the IDE uses.
	/// </summary>
	public interface ITagCollection<T> : IHighlightDocument<T> where T : Enum
	{
	}

	/// <summary>A counter that changes whenever the tags of kind T do.</summary>
	public interface IGenerationCounter<T> where T : Enum
	{
		int Generation { get; }
	}
}
