using System;
using System.Collections.Generic;
using Avalonia.Controls;
using DravidorDevTools.Editor.Interfaces;

/// <summary>
/// The popup factories of the code annotations of one augmentation host: parts of the program
/// (e.g. the AI engine's ScopePopupFactory) register with Register the views they make for the items
/// behind an annotation's links, and the editor's annotation labels (CodeAnnotationLabel.ElementSource)
/// ask the registry for a popup through IControlFactory.
/// </summary>
public class ElementSourceRegistry : IControlFactory
{
	readonly List<IElementSourceOwner> _Owners = new List<IElementSourceOwner>();

	/// <summary>
	/// Registers a popup factory; disposing the result removes it again.
	/// </summary>
	public IDisposable Register(IElementSourceOwner owner)
	{
		if (owner == null)
			throw new ArgumentNullException(nameof(owner));
		_Owners.Add(owner);
		return new DisposeHelper(() => _Owners.Remove(owner));
	}

	/// <summary>
	/// A link's popup request (an ItemsQuery) carries the view model of the popup. Owners are asked
	/// in the order they registered; the first popup that the editor can show (a control of its own
	/// UI toolkit) wins. A query that names no items, or that no owner makes a popup of, gives null
	/// (no popup opens). Popups made for the other toolkit (the WPF popups of ScopePopupFactory)
	/// cannot be placed in the editor's popup and are passed over.
	/// </summary>
	public Control CreateControl(ControlQuery query)
	{
		if (!(query is ItemsQuery itemsQuery) || itemsQuery.Items == null)
			return null;
		foreach (var owner in _Owners.ToArray())
		{
			object popup = owner.CreatePopup(itemsQuery.Items);
			if (popup is Control control)
				return control;
		}
		return null;
	}
}
