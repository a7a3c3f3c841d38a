using System;
using Dravidor.ObjectSystem;

/// <summary>
/// One selection of the IDE (the active document, the active workspace): its value, the change
/// event, and the setter that the SelectionManager's slots implement. The other methods are the
/// call forms the views use for these members.
/// </summary>
public interface ISelectionSlot<T>
{
	T Value { get; }
	event EventHandler<ValueChangedEventArgs<T>> ValueChanged;
	void SetValue(T value, IChangeInfo change);

	T GetValue() => Value;
	T GetActive() => Value;
	T GetActiveView() => Value;
	T GetCurrentValue() => Value;
	void Set(T value, IChangeInfo change) => SetValue(value, change);
	void SetActive(T value, IChangeInfo change) => SetValue(value, change);
	void Subscribe(EventHandler<ValueChangedEventArgs<T>> handler) => ValueChanged += handler;
	void AddValueChangedHandler(EventHandler<ValueChangedEventArgs<T>> handler) => ValueChanged += handler;
	void RemoveValueChangedHandler(EventHandler<ValueChangedEventArgs<T>> handler) => ValueChanged -= handler;
}
