/*
 * Chooses which list of document entries to expose from a set of registered sources. Register
 * keeps the sources sorted by ascending Priority and selects the first one, so the lowest Priority
 * value wins; disposing the returned handle removes that source and selects again. Items mirrors
 * the selected source's ActiveItems, which is null while that source is disabled, and is refreshed
 * when the selection or the selected source's enabled state changes.
 */
using DravidorDevTools.Documents;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// HasPath is false whenever Path is invalid, so an entry may carry only a provider and a source.
/// </summary>
public struct DocumentEntry2
{
	public readonly DocumentPath Path;
	public readonly IDocumentProvider Kind;
	public readonly HighlightSource Source;
	public bool HasPath
	{
		get { return Path.IsValid; }
	}
	public DocumentEntry2(DocumentPath path, IDocumentProvider kind, HighlightSource source = null)
	{
		Path = path;
		Kind = kind;
		Source = source;
	}
}

public class SourceSelector
{
	DocumentEntry2[] _Items;
	ItemSource _Selected;

	public event EventHandler ItemsChanged;
	public DocumentEntry2[] Items
	{
		get => _Items;
		private set
		{
			// This is a reference comparison: an array edited in place raises nothing, which
			// RaiseItemsChanged covers, while a DelegateItemSource building a new array raises on
			// each refresh.
			if (value == _Items)
				return;
			_Items = value;
			ItemsChanged?.Invoke(this, EventArgs.Empty);
		}
	}
	public event Action SelectionChanged;
	public ItemSource Selected
	{
		get => _Selected;
		set
		{
			if (value == _Selected)
				return;

			// The handler moves from the old source to the new one, so only the selected source's
			// enabled changes refresh Items.
			if (_Selected != null)
				_Selected.EnabledChanged -= OnSelectedEnabledChanged;

			_Selected = value;

			if (_Selected != null)
				_Selected.EnabledChanged += OnSelectedEnabledChanged;

			RefreshItems();
			SelectionChanged?.Invoke();
		}
	}

	void RefreshItems()
	{
		Items = Selected?.ActiveItems;
	}

	void OnSelectedEnabledChanged(ItemSource source, bool enabled)
	{
		RefreshItems();
	}

	readonly List<ItemSource> _Sources = new List<ItemSource>();

	public IDisposable Register(ItemSource source)
	{
		_Sources.Add(source);
		// With priorities 5 and 2, the source with 2 is selected; List.Sort is not stable, so the
		// order of equal priorities is not fixed.
		_Sources.Sort((a, b) => a.Priority.CompareTo(b.Priority));
		Selected = _Sources.FirstOrDefault();
		return new DisposeHelper
		(
			() =>
			{
				_Sources.Remove(source);
				Selected = _Sources.FirstOrDefault();
			}
		);
	}

	public void RaiseItemsChanged()
	{
		ItemsChanged?.Invoke(this, EventArgs.Empty);
	}

	public abstract class ItemSource
	{
		public readonly string Name;
		public readonly object Tag;
		public readonly int Priority;
		bool _IsEnabled;

		public abstract DocumentEntry2[] Items { get; }

		protected ItemSource(string name, object tag, int priority)
		{
			Name = name;
			Tag = tag;
			Priority = priority;
		}

		public event ValueChangedHandler<ItemSource, bool> EnabledChanged;

		public bool IsEnabled
		{
			get => _IsEnabled;
			set
			{
				if (_IsEnabled != value)
				{
					_IsEnabled = value;
					EnabledChanged?.Invoke(this, value);
				}
			}
		}

		public DocumentEntry2[] ActiveItems
		{
			get
			{
				// IsEnabled starts false, so a new source yields null until it is enabled.
				if (!IsEnabled)
					return null;
				return Items;
			}
		}
	}

	public class ArrayItemSource : ItemSource
	{
		readonly DocumentEntry2[] _Items;

		public override DocumentEntry2[] Items => _Items;

		public ArrayItemSource(DocumentEntry2[] items, string name, object tag, int priority) : base(name, tag, priority)
		{
			_Items = items;
		}
	}

	public class DelegateItemSource : ItemSource
	{
		readonly Func<DocumentEntry2[]> _ItemsProvider;

		/// <summary>
		/// The provider is called on every read.
		/// </summary>
		public override DocumentEntry2[] Items => _ItemsProvider();

		public DelegateItemSource(Func<DocumentEntry2[]> itemsProvider, string name, object tag, int priority) : base(name, tag, priority)
		{
			_ItemsProvider = itemsProvider;
		}
	}
}
