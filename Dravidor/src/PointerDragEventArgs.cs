/*
 * Event data for pointer drags: the pointer event and left-button flag are fixed at construction,
 * while handlers may set IsDragStarted, Payload and Target afterwards.
 */
using System;
using Avalonia.Input;

public class PointerDragEventArgs : EventArgs
{
	public readonly PointerEventArgs PointerData;
	public readonly bool IsLeftButton;

	bool _isDragStarted;
	object _payload;
	PositionBase _target;

	public bool IsDragStarted
	{
		get => _isDragStarted;
		set => _isDragStarted = value;
	}

	public object Payload
	{
		get => _payload;
		set => _payload = value;
	}

	public PositionBase Target
	{
		get => _target;
		set => _target = value;
	}

	public PointerDragEventArgs(PointerEventArgs pointerData, bool isLeftButton)
	{
		PointerData = pointerData;
		IsLeftButton = isLeftButton;
	}
}
