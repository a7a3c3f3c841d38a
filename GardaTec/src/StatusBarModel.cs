using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;

/// <summary>
/// What the main window's status bar shows: the newest news wins, either the last message given
/// to it (with the action of its link, if any) or, once a status item (a debug session, a
/// recording...) changes, the most urgent text of the items; the primary status when neither has
/// anything.
/// </summary>
public class StatusBarModel : NotifyPropertyChangedImpl, IStatusBar
{
	readonly List<StatusItem> _Items = new List<StatusItem>();
	string _PrimaryStatus;
	string _Message;
	Action _LinkAction;
	string _Text;

	public StatusBarModel(object owner)
	{
	}

	public string PrimaryStatus
	{
		get => _PrimaryStatus;
		set
		{
			_PrimaryStatus = value;
			OnPropertyChanged(nameof(PrimaryStatus));
			RefreshStatus();
		}
	}

	/// <summary>
	/// The text shown now.
	/// </summary>
	public string Text => _Text;

	public bool HasLink => _LinkAction != null;

	/// <summary>
	/// Shows the message until another message or a status item's change replaces it; the action
	/// runs when its link is clicked.
	/// </summary>
	public void ShowMessage(string text, Action linkAction)
	{
		_Message = text;
		_LinkAction = linkAction;
		OnPropertyChanged(nameof(HasLink));
		RefreshStatus();
	}

	public void SetText(string text, Action linkAction) => ShowMessage(text, linkAction);

	/// <summary>
	/// Registers a status item: its text is read again on each refresh (and when the returned handle
	/// is flushed) until the handle is disposed. With equal priorities the lower order wins.
	/// </summary>
	public IFlushable AddItem(Func<StatusText> textProvider, int order)
	{
		var item = new StatusItem(this, textProvider, order);
		lock (_Items)
			_Items.Add(item);
		item.Flush();
		return item;
	}

	public void LinkClicked() => _LinkAction?.Invoke();

	/// <summary>
	/// Works out the text to show from the message, the items and the primary status.
	/// </summary>
	public void RefreshStatus()
	{
		string text = _Message;
		if (text == null)
		{
			StatusItem[] items;
			lock (_Items)
				items = _Items.ToArray();
			text = items.Select(i => (Item: i, Status: i.GetText()))
				.Where(x => x.Status?.Text != null)
				.OrderByDescending(x => x.Status.Priority ?? Priority.Unset)
				.ThenBy(x => x.Item.Order)
				.Select(x => x.Status.Text)
				.FirstOrDefault() ?? _PrimaryStatus;
		}
		if (text == _Text)
			return;
		_Text = text;
		OnPropertyChanged(nameof(Text));
	}

	public override string ToString() => _Text ?? "";

	class StatusItem : IFlushable
	{
		readonly StatusBarModel _Owner;
		readonly Func<StatusText> _TextProvider;
		public readonly int Order;

		public StatusItem(StatusBarModel owner, Func<StatusText> textProvider, int order)
		{
			_Owner = owner;
			_TextProvider = textProvider;
			Order = order;
		}

		public StatusText GetText() => _TextProvider();

		public void Flush()
		{
			_Owner._Message = null;
			_Owner._LinkAction = null;
			_Owner.RefreshStatus();
		}

		public void Dispose()
		{
			lock (_Owner._Items)
				_Owner._Items.Remove(this);
			_Owner.RefreshStatus();
		}
	}
}

/// <summary>
/// The status shown by the workspace (the main window's status bar, StatusBarModel).
/// </summary>
public interface IStatusBar
{
}
