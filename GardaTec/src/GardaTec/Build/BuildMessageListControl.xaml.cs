/*
 * Shows a list of build messages and turns user actions on it into sort changes, navigation
 * events, clipboard text and detail popups. The bound Collection view model holds the messages,
 * their sort order and their expansion state, and the handlers here only forward to it.
 * Double-clicks and detail links raise MessageOpened with a MessageEventArgs built from whatever
 * item the clicked element is bound to. The build-log button raises GoToBuildLogRequested for the
 * first message in the tree. A header click goes from the column caption to a sort key, and expand
 * or collapse runs with dispatcher processing suspended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dravidor;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using DravidorDevTools.Building;
using DravidorDevTools.Parsing.BuildLog;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;

namespace GardaTec.Build
{
	public partial class BuildMessageListControl : UserControl
	{
		public BuildMessageListControl()
		{
			InitializeComponent();
		}

		public BuildMessageViewModel Collection
		{
			get => CollectionProperty.GetValue(this);
			set => CollectionProperty.SetValue(this, value);
		}
		public FontFamily CodeFont { get => CodeFontProperty.GetValue(this); set => CodeFontProperty.SetValue(this, value); }
		public bool ShowEntityColumn { get => ShowEntityColumnProperty.GetValue(this); set => ShowEntityColumnProperty.SetValue(this, value); }

		/// <summary>
		/// Defaults to null until a view model is bound.
		/// </summary>
		static DependencyPropertyEx<BuildMessageViewModel> CollectionProperty = DependencyPropertyBuilder<BuildMessageViewModel>.Create<BuildMessageListControl>("Collection", null, PropertyFlags.None);
		static DependencyPropertyEx<FontFamily> CodeFontProperty = DependencyPropertyBuilder<FontFamily>.Create<BuildMessageListControl>("CodeFont", null, PropertyFlags.None);
		/// <summary>
		/// Defaults to true, so the entity column shows unless a binding turns it off.
		/// </summary>
		static DependencyPropertyEx<bool> ShowEntityColumnProperty = DependencyPropertyBuilder<bool>.Create<BuildMessageListControl>("ShowEntityColumn", true, PropertyFlags.None);
		/// <summary>
		/// Both events carry the location of the chosen message, and listeners decide how to open
		/// it.
		/// </summary>
		public event EventHandler<MessageEventArgs> MessageOpened, GoToBuildLogRequested;

		public partial class MessageEventArgs : EventArgs
		{
			/// <summary>
			/// Every constructor sets this location, while RelatedMessage is set only by the
			/// constructor that takes a presentable message and stays null otherwise.
			/// </summary>
			public readonly SourceLocation LocationRecord;
			public readonly BuildMessage3 RelatedMessage;

			public DocumentPath Path => LocationRecord.File;
			public SourceCoordinates Location => LocationRecord.Position;
			public MessageEventArgs(DocumentPath path, SourceCoordinates location)
			{
				// Wraps a bare path and coordinates in a SourceLocation with null as its second
				// argument, so Path and Location read back what was passed in.
				LocationRecord = new SourceLocation(path, null, location.Line, location.CharOffset);
			}

			public MessageEventArgs(IPresentableBuildMessage message)
				: this(message.Location)
			{
				RelatedMessage = message.AttachableMessage;
			}
			public MessageEventArgs(SourceLocation documentLocation)
			{
				LocationRecord = documentLocation;
			}
		}

		private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// The double-click may land on any nested element of a row, whose DataContext is the
			// row's item; clicks on items that are not messages are ignored.
			if ((e.OriginalSource as FrameworkElement)?.DataContext is IPresentableBuildMessage m)
				MessageOpened?.Invoke(this, new MessageEventArgs(m));
		}

		/// <summary>A click on a column header of the list sorts by that column (the header's caption names it).</summary>
		private void lvMessages_ColumnHeaderClick(object sender, RoutedEventArgs e)
		{
			// A header with no Column, such as the padding header, is skipped.
			if (e.OriginalSource is GridViewColumnHeader header && header.Column != null)
				lvMessages_HeaderClicked(sender, new HeaderClickedEventArgs(((System.Windows.Controls.GridView)lvMessages.View).Columns.IndexOf(header.Column), null, header.Column.Header as string));
		}

		private void lvMessages_HeaderClicked(object sender, HeaderClickedEventArgs e)
		{
			if (Collection != null)
				switch (e.ColumnName)
				{
					case "Project":
						Collection?.SetSortKey(MessageSortKey.ByProject);
						break;
					case "Entity":
						Collection?.SetSortKey(MessageSortKey.ByEntity);
						break;
					case "File":
					case "Line":
						Collection?.SetSortKey(MessageSortKey.ByFile);
						break;
					case "Description":
						Collection?.SetSortKey(MessageSortKey.ByDescription);
						break;
					default:
						Collection?.SetSortKey(MessageSortKey.Default);
						break;
				}
		}

		private void GoToBuildLog_Click(object sender, RoutedEventArgs e)
		{
			// Only the first message of the tree is sent, and if the tree has none, no event is
			// raised.
			var node = Collection.MessageTree.GetFirstMessage();
			if (node != null)
				GoToBuildLogRequested?.Invoke(this, new MessageEventArgs(node));
		}

		private void CopyRequested_Click(object sender, RoutedEventArgs e)
		{
			// Only leaf message rows are copied, so group rows in the selection are dropped.
			var selected = lvMessages.SelectedItems.OfType<BuildMessageViewModel.MessageLeafNode>().ToArray();
			if (selected.Length == 0) return;
			// The first row's fields fix the column headers and the column count, so each selected
			// row is expected to give its fields in the same order and number.
			var headers = selected[0].ToDisplayFields();

			// Column widths start at the header lengths and grow to the longest value; for
			// example, header File (4) with values a.cpp and main.cpp gives a width of 8.
			var lenraw = headers.Select(field => field.Header.Length).ToArray();
			var lines = new List<string[]>() { headers.Select(field => field.Header).ToArray() };
			foreach (var g in selected)
			{
				var l = g.ToDisplayFields();
				var collist = new string[l.Length];
				for (var i = 0; i < l.Length; i++)
                {
					// A null value prints as empty text, so the width and padding steps always get
					// a string.
					collist[i] = l[i].Value ?? "";
					lenraw[i] = Math.Max(lenraw[i], collist[i].Length);
				}
				lines.Add(collist);
			}
			StringBuilder sb = new StringBuilder();
			foreach(var str in lines)
            {
				for(int x = 0; x < lenraw.Length; x++)
                {
					if (x > 0)
						sb.Append(" ");
					// Each cell is padded to its column width and cells are joined by one space,
					// so columns line up in a monospaced font; the last column is padded too.
					sb.Append(str[x].PadRight(lenraw[x]));
				}
				sb.Append("\r\n");
			}
			ClipboardService.SetText(this, sb.ToString());


		}

		private void GoToDetail_Click(object sender, RoutedEventArgs e)
		{
			// The sender's own DataContext picks the target: a presentable message, a bare source
			// location or a stack frame. A location or frame that fails IsValid opens nothing.
			var source = (sender as FrameworkElement)?.DataContext;
			if (source is IPresentableBuildMessage m)
				MessageOpened?.Invoke(this, new MessageEventArgs(m));
			else if (source is SourceLocation m1 && m1.IsValid())
				MessageOpened?.Invoke(this, new MessageEventArgs(m1));
			else if (source is StackFrame m2 && m2.Location.IsValid())
				MessageOpened?.Invoke(this, new MessageEventArgs(m2.Location));
		}

		private void ShowEntityPopup_Click(object sender, RoutedEventArgs e)
		{
			DoShowPopup(sender, false);
		}

		private void ShowInclusionPopup_Click(object sender, RoutedEventArgs e)
		{
			DoShowPopup(sender, true);
		}
		private void DoShowPopup(object sender, bool showInclusionStack)
		{
			// The same popup is reused for every row, and only its data and anchor change per
			// click.
			if (sender is FrameworkElement fe)
				if (fe.DataContext is IPresentableBuildMessage m)
				{
					if (showInclusionStack)
						detailPopup.DataContext = m.InclusionStack;
					else
						detailPopup.DataContext = m.DisambiguationStack;
					// With StaysOpen false, a click outside the popup closes it.
					detailPopup.StaysOpen = false;
					detailPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Left;
					detailPopup.VerticalOffset = KeyboardHelper.GetItemHeight(fe);
					detailPopup.HorizontalOffset = KeyboardHelper.GetListOffset(fe);
					detailPopup.PlacementTarget = fe;
					detailPopup.IsOpen = true;
				}
		}

		private void CollapseAll_Click(object sender, RoutedEventArgs e)
        {
			this.RunUILocked(() => Collection?.SetAllExpanded(false));
		}

		private void ExpandAll_Click(object sender, RoutedEventArgs e)
		{
			this.RunUILocked(() => Collection?.SetAllExpanded(true));
		}

		/// <summary>Runs the action with the dispatcher held, so the view is laid out once afterwards.</summary>
		void RunUILocked(Action action)
		{
			using (Dispatcher.DisableProcessing())
				action();
		}
	}
}
