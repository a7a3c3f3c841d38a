using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using DravidorDevTools.Parsing.BuildLog;
using DravidorDevTools.Editor.Coordinates;
using Dravidor.OMDE.Definitions;
using DravidorDevTools.Documents;
using Avalonia.Interactivity;
using Avalonia.Input;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Avalonia.Controls.Primitives;
using DravidorDevTools.Building;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dravidor.Services.Platform;

namespace GardaTec.Build
{
	/// <summary>
	///     This is a common control for displaying build messages in the bottom part of the IDE.
	///     In the way of Avalonia, it declares the following:
	///     - CollectionProperty: StyledProperty of type HyperTree. This property sets up the messages to
	///     display
	///     - CodeFontProperty: a font for displaying the code segments of the IDE.
	///     - MessageOpened: a new event generated when the user clicks on the message.
	/// </summary>
	public partial class BuildMessageListControl : UserControl
	{
		/// <summary>
		///     Property, which binds to the instance of <see cref="HyperTree" />
		///     class that generates the information to display.
		/// </summary>
		public static readonly StyledProperty<HyperTree> CollectionProperty =
			AvaloniaProperty.Register<BuildMessageListControl, HyperTree>(nameof(Collection));

		public HyperTree? Collection
		{
			get => GetValue(CollectionProperty);
			set => SetValue(CollectionProperty, value);
		}

		/// <summary>
		///     Font for displaying the code segments of the IDE.
		/// </summary>
		public static readonly StyledProperty<FontFamily?> CodeFontProperty =
			AvaloniaProperty.Register<BuildMessageListControl, FontFamily?>(nameof(CodeFont));

		public FontFamily CodeFont
		{
			get => GetValue(CodeFontProperty);
			set => SetValue(CodeFontProperty, value);
		}

		/// <summary>
		/// This controls the Entity column's visibility in the XAML; it defaults to true.
		/// </summary>
		public static readonly StyledProperty<bool> ShowEntityColumnProperty =
			AvaloniaProperty.Register<BuildMessageListControl, bool>(nameof(ShowEntityColumn), true);

		public bool ShowEntityColumn
		{
			get => GetValue(ShowEntityColumnProperty);
			set => SetValue(ShowEntityColumnProperty, value);
		}

		/// <summary>
		///     Event type used both to throw the event if the user clicks on the message and to register a callback.
		/// </summary>
		/// <param name="sender">The message control itself.</param>
		/// <param name="e">The message that corresponds to the selected item. It might be cast to a normal message or to a location.</param>
		public event EventHandler<MessageEventArgs>? MessageOpened;

		/// A new event that indicates that the user wants to go to the build log.
		public event EventHandler<MessageEventArgs>? GoToBuildLogRequested;

		public BuildMessageListControl() { InitializeComponent(); }

		private void ListView_MouseDoubleClick(object sender, TappedEventArgs args)
		{
			// The event is raised only when the sender is a DataGrid whose selected item is a
			// presentable message.
			if (sender is DataGrid listView)
				if (listView.SelectedItem is IPresentableBuildMessage message)
					MessageOpened?.Invoke(this,
						new MessageEventArgs(message));
		}


		public class MessageEventArgs : EventArgs
		{
			public readonly BuildLocationRecord LocationRecord;
			public readonly BuildMessage?       RelatedMessage;

			public DocumentPath            Path     => LocationRecord.FilePath;
			public SourceCoordinates       Location => LocationRecord.Location;

			public MessageEventArgs(DocumentPath p, SourceCoordinates l) =>
				LocationRecord = new BuildLocationRecord(p, null, l.Line, l.CharOffset);

			/// <summary>
			/// The location comes from the message, and the related message from its attachable
			/// message.
			/// </summary>
			public MessageEventArgs(IPresentableBuildMessage msg) : this(msg.Location) =>
				RelatedMessage = msg.AttachableMessage;

			public MessageEventArgs(BuildLocationRecord loc) { LocationRecord = loc; }
		}

		private void lvMessages_HeaderClicked(object? sender, HyperGridColumn? e)
		{
			// Header clicks are ignored while no collection is bound. Unknown headers clear the
			// ordering.
			if (Collection != null)
				switch (e!.Header)
				{
					case "Project" : Collection?.SetOrder(BuildMessageOrderType.ProjectName); break;
					case "Entity" : Collection?.SetOrder(BuildMessageOrderType.Entity); break;
					case "File" :
					// File and Line both sort by file path; there is no separate line ordering.
					case "Line" : Collection?.SetOrder(BuildMessageOrderType.FilePath); break;
					case "Description" : Collection?.SetOrder(BuildMessageOrderType.Description); break;
					default : Collection?.SetOrder(BuildMessageOrderType.None); break;
				}
		}

		private void GoToBuildLog_Click(object? sender, RoutedEventArgs args)
		{
			var msg = Collection!.MessageTree.GetFocusedMessage();
			if (msg != null)
				GoToBuildLogRequested?.Invoke(this, new MessageEventArgs(msg));
		}

		private void CopyRequested_Click(object? sender, RoutedEventArgs args)
		{
			var treeMessages = lvMessages.SelectedItems.OfType<HyperTree.MessageItem>().ToArray();
			if (treeMessages.Length == 0)
				return;

			// The column set and header names come from the first selected item only; every
			// selected item is expected to return the same number of columns in the same order.
			var firstColumns = treeMessages[0].GetColumnValues();

			// Widths start at the header lengths, so a column is never narrower than its header.
			// With header "Line" and values "12" and "1034", the width stays 4.
			var colLengths = firstColumns.Select(at => at.Header.Length).ToArray();

			var data = new List<string[]> { firstColumns.Select(aw => aw.Header).ToArray() };

			foreach (var treeMessage in treeMessages)
			{
				var cols       = treeMessage.GetColumnValues();
				var postString = new string[cols.Length];

				for (var i = 0; i < cols.Length; i++)
				{
					// A null cell becomes an empty string so that its length can be measured and
					// padded.
					postString[i] = cols[i].Text ?? "";
					colLengths[i] = Math.Max(colLengths[i], postString[i].Length);
				}

				data.Add(postString);
			}

			var sb = new StringBuilder();
			foreach (var row in data)
			{
				// Every cell, including the last, is padded to its column width, so lines can end
				// in spaces. Cells are joined by a single space.
				for (var i = 0; i < colLengths.Length; i++)
				{
					if (i > 0)
						sb.Append(" ");
					sb.Append(row[i].PadRight(colLengths[i]));
				}

				// Lines always end with CRLF, whatever the platform.
				sb.Append("\r\n");
			}

			CrossInstanceClipboard.Set(this, sb.ToString());
		}

		private void GoToDetail_Click(object? sender, RoutedEventArgs e)
		{
			// The data context is the popup row the user clicked.
			var rec = (sender as Control)?.DataContext;

			if (rec is IPresentableBuildMessage msg)
				MessageOpened?.Invoke(this, new MessageEventArgs(msg));
			else if (rec is BuildLocationRecord loc)
			{
				// Location records without coordinates are ignored, and no event is raised.
				if (loc.HasCoordinates)
					MessageOpened?.Invoke(this, new MessageEventArgs(loc));
			}
			else if (rec is BuildLocationRecordViewModel vm)
				if (vm.LocationRecord.HasCoordinates)
					MessageOpened?.Invoke(this,
						new MessageEventArgs(vm.LocationRecord));
		}


		private void ShowEntityPopup_Click(object? sender, RoutedEventArgs e) =>
			DoShowPopup(sender, false);

		private void ShowInclusionPopup_Click(object? sender, RoutedEventArgs e) =>
			DoShowPopup(sender, true);

		private void DoShowPopup(object? sender, bool include)
		{
			if (sender is Control c)
				if (c.DataContext is IPresentableBuildMessage msg)
				{
					// The popup's items control binds directly to this stack, so the popup lists
					// its entries.
					if (include)
						detailPopup.DataContext = msg.InclusionStack;
					else
						detailPopup.DataContext = msg.DisambiguationStack;

					detailPopup.IsLightDismissEnabled = true;
					detailPopup.Placement = PlacementMode.Left;
					// The popup is placed left of the clicked control, offset 30 from that
					// control's top-left corner.
					detailPopup.VerticalOffset =
						c.Bounds.Top + 30;
					detailPopup.HorizontalOffset =
						c.Bounds.Left + 30;
					detailPopup.PlacementTarget = c;
					detailPopup.IsOpen = true;
				}
		}


		private void CollapseAll_Click(object? sender, RoutedEventArgs e) =>
			this.RunWithoutSpinner(() => Collection?.SetAllExpanded(false));

		private void ExpandAll_Click(object? sender, RoutedEventArgs e) =>
			this.RunWithoutSpinner(() => Collection?.SetAllExpanded(true));
	}
}
