/*
 * Turns a press on a list item followed by enough pointer movement into one DragStarting event,
 * then starts a drag with whatever data the handler supplied. The press handler records the item's
 * DataContext and position, and the move handler consumes them, so both handlers stay attached
 * until Dispose removes them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using System.Linq;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.HyperGrid;

/// <summary>
/// Detects the start of a drag operation on list items and raises DragStarting,
/// letting the handler provide the data to drag.
/// </summary>
public class DragStartDetector : IDisposable
{
	readonly Control _control;
	Avalonia.Point _pointerPressedPosition;
	object _dataContext;
	const int MinimumDragDistance = 5;

	public DragStartDetector(Control targetElement)
	{
		_control = targetElement;
		// Tunnel routing lets the detector see presses and moves before child controls handle
		// them.
		_control.AddHandler(InputElement.PointerPressedEvent, OnInputElementPointerPressed, RoutingStrategies.Tunnel);
		_control.AddHandler(InputElement.PointerMovedEvent, OnInputElementPointerMoved, RoutingStrategies.Tunnel);
	}

	void OnInputElementPointerMoved(object sender, PointerEventArgs e)
	{
		try
		{
			if (_dataContext != null && AvaloniaExtensions.IsLeftButtonPressed(e, _control))
			{
				// Movement under 5 pixels is ignored. From a press at (10,10), a move to (13,13)
				// gives 18 < 25 and keeps waiting, while (14,13) gives 25 and starts the drag.
				if (UiHelpers.DistanceSquared(_pointerPressedPosition, e.GetPosition(_control)) < MinimumDragDistance * MinimumDragDistance)
					return;
				var evt = new DragStartingEventArgs(_dataContext);
				// Cleared before the event is raised, so one press raises DragStarting at most
				// once. Any move without the left button, or any exception, also clears it.
				_dataContext = null;
				DragStarting?.Invoke(_control, evt);
				if (evt.Data != null)
					DragDropHelper.StartDrag(_control, e, evt.Data, evt.AllowedEffects, evt.DataType);
			}
			else
				_dataContext = null;
		}
		catch
		{
			_dataContext = null;
		}
	}

	private void OnInputElementPointerPressed(object sender, PointerPressedEventArgs e)
	{
		// Walks up from the pressed element to the nearest ListBoxItem or HyperGridBoxItem. An
		// item whose DataContext is null never starts a drag.
		var hoverOwner = PortableSimpleControl.WalkParentChain(e.Source as Control, true)
				.OfType<ContentControl>()
				.Where(c => c is ListBoxItem || c is HyperGridBoxItem)
				.FirstOrDefault();
		if (hoverOwner != null)
		{
			_pointerPressedPosition = e.GetPosition(_control);
			_dataContext = hoverOwner.DataContext;
		}
		else
			_dataContext = null;
	}

	public event EventHandler<DragStartingEventArgs> DragStarting;
	public void Dispose()
	{
		_control.RemoveHandler(InputElement.PointerPressedEvent, OnInputElementPointerPressed);
		_control.RemoveHandler(InputElement.PointerMovedEvent, OnInputElementPointerMoved);
	}
}

public class DragStartingEventArgs : EventArgs
{
	public readonly object Source;

	Type _dataFormat;
	object _dataToDrag;
	/// <summary>
	/// Link is the effect used unless the handler sets another.
	/// </summary>
	DragDropEffects _dragDropEffects = DragDropEffects.Link;

	public DragStartingEventArgs(object row)
	{
		Source = row;
	}

	public Type DataType
	{
		get => _dataFormat;
		set => _dataFormat = value;
	}

	public object Data
	{
		get => _dataToDrag;
		set => _dataToDrag = value;
	}

	public DragDropEffects AllowedEffects
	{
		get => _dragDropEffects;
		set => _dragDropEffects = value;
	}

	public void SetData<T>(T data, DragDropEffects effect)
	{
		Data = data;
		// The type comes from the generic argument, not from the object's runtime type.
		DataType = typeof(T);
		AllowedEffects = effect;
	}
}
