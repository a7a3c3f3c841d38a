using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;

/// <summary>
/// Content shown over an editor (a search box): the control to show, a request to close it, and
/// a notice when it is shown or hidden.
/// </summary>
public interface IPresentableControl
{
	object PresentableControl { get; }
	event ChangeEventHandler<IPresentableControl> RequestingClose;
	void OnIsDisplayedChanged(bool shown);
}

/// <summary>
/// Something shown at a position of a line of a document (a glyph, the quick actions of a
/// command); a line's tokenizer places them through LineTokenizedEventArgs.AddMarkers.
/// </summary>
public interface IRegionTextProvider
{
}

/// <summary>
/// The quick actions of a finished terminal command, shown after the end of its exit note in the
/// colour of the note.
/// </summary>
public class CommandQuickActions : IRegionTextProvider, IEquatable<CommandQuickActions>
{
	public CommandQuickActions(IQuickActions quickActions, ChunkSource color)
	{
		QuickActions = quickActions;
		Color = color;
	}

	public IQuickActions QuickActions { get; }
	public ChunkSource Color { get; }
	public IEnumerable<EditAction> Items => QuickActions?.Items ?? Array.Empty<EditAction>();

	public bool Equals(CommandQuickActions other) => other != null && ReferenceEquals(QuickActions, other.QuickActions);
	public override bool Equals(object obj) => Equals(obj as CommandQuickActions);
	public override int GetHashCode() => QuickActions?.GetHashCode() ?? 0;
}

namespace GardaTec.Terminal
{
	/// <summary>A command of the terminal's search box.</summary>
	public class TerminalCommandEventArgs : EventArgs
	{
		public enum TerminalOperation
		{
			MoveToPreviousSearchResult,
			MoveToNextSearchResult,
			RemoveSearchBox,
		}

		public TerminalCommandEventArgs(TerminalOperation operation)
		{
			Operation = operation;
		}

		public TerminalOperation Operation { get; }
	}

	/// <summary>
	/// A clickable link over a run of terminal text: transparent (the text shows through),
	/// underlined in the link's brush, with a hand cursor; a left click runs the action.
	/// LinkArea is the link's rectangle relative to its line.
	/// </summary>
	public class TerminalLinkControl : Control
	{
		readonly IBrush _Brush;
		readonly Action<TerminalLinkControl, PointerReleasedEventArgs> _OnClick;

		public TerminalLinkControl(Rect area, IBrush brush, Action<TerminalLinkControl, PointerReleasedEventArgs> onClick)
		{
			LinkArea = area;
			_Brush = brush;
			_OnClick = onClick;
			Cursor = new Cursor(StandardCursorType.Hand);
		}

		public Rect LinkArea { get; }

		public override void Render(DrawingContext context)
		{
			base.Render(context);
			var size = Bounds.Size;
			// The transparent fill makes the whole rectangle clickable, not only the underline.
			context.FillRectangle(Brushes.Transparent, new Rect(size));
			if (_Brush != null)
				context.DrawLine(new Pen(_Brush, 1), new Point(0, size.Height - 0.5), new Point(size.Width, size.Height - 0.5));
		}

		protected override void OnPointerReleased(PointerReleasedEventArgs e)
		{
			base.OnPointerReleased(e);
			if (e.InitialPressMouseButton != MouseButton.Left)
				return;
			e.Handled = true;
			try
			{
				_OnClick?.Invoke(this, e);
			}
			catch (Exception ex)
			{
				AppHost.ReportException(this, ex);
			}
		}
	}

	/// <summary>
	/// A line element that puts a control (e.g. a TerminalLinkControl link) on a layer of the editor, at the
	/// control's rectangle relative to the line (LinkArea for a link, else the whole line).
	/// </summary>
	public class LayerControlElement<T> : IEditorAttachable where T : Control
	{
		readonly ElementLayer _Destination;

		public LayerControlElement(ElementLayer destination, T control, PresenterKind kind)
		{
			_Destination = destination;
			Control = control;
			LayoutKind = kind;
		}

		public T Control { get; }
		Control IEditorAttachable.Control => Control;
		public PresenterKind LayoutKind { get; }
		public ElementLayer Destination => _Destination;

		Rect? Area => (Control as TerminalLinkControl)?.LinkArea;

		public Size Measure(Size availableSize)
		{
			if (Area is Rect r)
				return new Size(r.Right, r.Bottom);
			Control.Measure(availableSize);
			return Control.DesiredSize;
		}

		public void ArrangeOnLayer(IEditorLineContext context, LayoutSlot slot)
		{
			var line = slot.ArrangeRect;
			var rect = Area is Rect r ? new Rect(line.X + r.X, line.Y + r.Y, r.Width, r.Height) : line;
			new LayoutSlot(rect).ApplyLayout(Control, _Destination);
		}

		/// <summary>The control holds nothing beyond its link; dropping it from the layer is enough.</summary>
		public void OnRemovedFromEditor()
		{
		}
	}
}
