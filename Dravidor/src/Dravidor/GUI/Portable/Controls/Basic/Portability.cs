/*
 * Collects small UI building blocks. These are event argument types, a split button's option model
 * with a list box that forwards selections to its owner, and a DataGrid subclass that reports
 * header clicks and Space presses. There is also a helper that wires context menus with an extra
 * macOS Alt+Click path, and a message log guarded by locking its own list. The log's LogReader
 * shares that lock and returns only entries added since its previous read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Reactive;
using Avalonia.Threading;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Controls.Advanced;
using Dravidor.GUI.Portable.Controls.Basic;

public class SplitButtonActionEventArgs : EventArgs
{
	public readonly bool IsPrimary;
	public SplitButtonAction Action { get; set; }

	public SplitButtonActionEventArgs(bool isPrimary, SplitButtonAction action)
	{
		IsPrimary = isPrimary;
		Action = action;
	}
}


public class ValueEventArgs : EventArgs
{
	public readonly object Value;

	public ValueEventArgs(object value) => Value = value;
}

namespace Dravidor.GUI.Portable.Controls.Basic
{
	public class SplitButtonOptionList
	{
		[Avalonia.Metadata.Content]
		public List<SplitButtonOption> Options { get; } = new List<SplitButtonOption>();

		public SplitButtonOptionList()
		{
		}

		public SplitButtonOptionList(SplitButtonOption[] options)
		{
			foreach (var o in options)
				Options.Add(o);
		}
	}

	public class SplitButtonOption
	{
		public IImage Icon { get; set; }
		public string Text { get; set; }
		public int IconSize { get; set; } = 32;

		public event EventHandler Click;

		internal void RaiseClickEvent() => Click?.Invoke(this, EventArgs.Empty);

		public override string ToString() => Text;
	}

	public class SplitButtonOptionListBox : AdvancedListBox
	{
		public SplitButtonOptionListBox(SplitButton owner, SplitButtonOptionList options)
		{
			ItemTemplate = owner.SingleOptionTemplate;
			ItemsSource = options.Options;
			// Every selection change that leaves a SplitButtonOption selected is forwarded to the
			// owner; exceptions from the owner are reported through AppHost instead of escaping
			// the event.
			SelectionChanged += (s, e) =>
			{
				try
				{
					if (SelectedItem is SplitButtonOption option)
						owner.HandleOptionClick(option);
				}
				catch (Exception ex)
				{
					AppHost.ReportException(this, ex);
				}
			};
		}
	}
}

namespace Dravidor.GUI.Portable.Controls.Advanced
{
	public class GridListBox : DataGrid
	{
		public bool AutoScrollSelectionIntoView { get; set; } = true;
		public event EventHandler<KeyEventArgs> PreviewKeyDown
		{
			// Registered for the tunnel phase, so subscribers see the key before bubbling handlers
			// do.
			add => AddHandler(KeyDownEvent, value, RoutingStrategies.Tunnel);
			remove => RemoveHandler(KeyDownEvent, value);
		}

		public event EventHandler<ColumnEventArgs> HeaderClicked;
		public event EventHandler<CheckedItems<object>> ToggleItemsChecked;

		public GridListBox()
		{
			CanUserResizeColumns = true;
			KeyEventHooks.AddPreviewKeyDownHandler(this, (s, e) =>
			{
				// Space reports a snapshot array of the current selection; subscribers decide what
				// toggling means.
				if (e.Key == Key.Space)
					ToggleItemsChecked?.Invoke(this, new CheckedItems<object>(SelectedItems.OfType<object>().ToArray()));
			});
		}

		protected override void OnColumnSorting(DataGridColumnEventArgs e)
		{
			base.OnColumnSorting(e);
			// After the base call, the event is marked handled and the column is reported with its
			// position in Columns, for example 2 for the third column.
			e.Handled = true;
			var index = Columns.IndexOf(e.Column);
			HeaderClicked?.Invoke(this, new ColumnEventArgs(e.Column, index));
		}

		/// <summary>
		/// Re-exposed with the Content attribute so column elements written inside a GridListBox in
		/// XAML are added here.
		/// </summary>
		[Avalonia.Metadata.Content]
		public new System.Collections.ObjectModel.ObservableCollection<DataGridColumn> Columns => base.Columns;

		/// <summary>
		/// Theme lookup uses DataGrid as the style key, so this subclass renders with the DataGrid
		/// theme.
		/// </summary>
		protected override Type StyleKeyOverride => typeof(DataGrid);
	}
}

public class ContextMenuBehavior
{
	public static void AttachContextMenu(Control owner, Action<ContextMenu> callback)
	{
		// The Opening hook is attached only if a menu is set at call time; the callback then
		// receives the menu before each opening.
		if (owner.ContextMenu != null)
		{
			owner.ContextMenu.Opening += (s, e) =>
			{
				callback(owner.ContextMenu);
			};
		}

		if (CommandLineOptions.Platform2 == Dravidor.Core.Settings.HostPlatform.MacOS)
		{
			owner.AddHandler(Control.PointerReleasedEvent, (s, e) =>
			{
				//The default mechanism does not seem to work in the transparent window setting, therefore we handle Alt+Click on macOS manually.

				var cm = owner.ContextMenu;
				if (cm == null)
					return;

				var props = e.GetCurrentPoint(owner).Properties;
				if (AvaloniaExtensions.GetPointerUpdateKind(e) == PointerUpdateKind.LeftButtonReleased && e.KeyModifiers.HasFlag(KeyModifiers.Alt) && !e.Handled)
				{
					// Opening is posted at ContextIdle while the event is marked handled at once;
					// errors while filling or opening the menu are swallowed.
					DispatcherExtensions.PostAction(Dispatcher.UIThread, () =>
					{
						try
						{
							callback(cm);
							cm.Open(owner);
						}
						catch
						{ }
					}, DispatcherPriority.ContextIdle);
					e.Handled = true;
				}
			}, RoutingStrategies.Direct | RoutingStrategies.Bubble);
		}
	}	
}

public class MessageLog
{
	/// <summary>
	/// Mutations and multi-entry reads lock this list object, and LogReader locks the same object.
	/// </summary>
	List<LogEntry> _Lines = new List<LogEntry>();
	public MessageLog()
	{

	}

	public int Count => _Lines.Count;

	public void Append(string text, Color highlightColor = default)
	{
		lock (_Lines)
		{
			_Lines.Add(new LogEntry { Text = text, Color = highlightColor });
		}
		// Raised after the lock is released, so handlers run without holding it.
		Changed?.Invoke(this, EventArgs.Empty);
	}

	public override string ToString()
	{
		var sb = new StringBuilder();
		lock (_Lines)
		{
			foreach (var line in _Lines)
				sb.AppendLine(line.Text);
		}
		return sb.ToString();
	}

	public void CopyMessagesTo(List<string> list)
	{
		lock (_Lines)
		{
			foreach (var line in _Lines)
				list.Add(line.Text);
		}
	}

	public void Clear()
	{
		lock (_Lines)
		{
			_Lines.Clear();
		}
		Changed?.Invoke(this, EventArgs.Empty);
	}

	public class LogReader
	{
		private MessageLog _Log;
		private int _TakenIndex = 0;

		public LogReader(MessageLog log)
		{
			_Log = log;
		}

		/// <summary>
		/// Returns the entries past the last read count and remembers the new count. With 5
		/// entries, the first call returns all 5; after 2 appends, the next call returns just those
		/// 2.
		/// </summary>
		public LogEntry[] ReadNew()
		{
			lock (_Log._Lines)
			{
				var results = _Log._Lines.Skip(_TakenIndex).ToArray();
				_TakenIndex = _Log._Lines.Count;
				return results;
			}
		}
	}

	public LogReader CreateReader()
	{
		return new LogReader(this);
	}

	public bool IsEmpty()
	{
		lock(_Lines)
		{
			return _Lines.Count == 0;
		}
	}

	public List<LogEntry> GetRange(int index, int count)
	{
		var result = new List<LogEntry>();
		lock(_Lines)
		{
			// Out-of-range positions are cut off rather than thrown. With 4 entries, index 2 and
			// count 5 yield entries 2 and 3, and a negative index ends the loop at once, giving an
			// empty list.
			for (int i = index; i < index + count && i>=0 && i < _Lines.Count; i++)
				result.Add(_Lines[i]);
		}
		return result;
	}

	public event EventHandler Changed;

	public struct LogEntry
	{
		public string Text;
		public Color Color;
	}
}
