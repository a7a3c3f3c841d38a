using System;

namespace Dravidor.ObjectSystem
{
	/// <summary>
	/// What caused a change of a selection slot; passed along to the slot's listeners, or null.
	/// </summary>
	public interface IChangeInfo
	{
	}

	/// <summary>
	/// The new value of a selection slot and what caused the change.
	/// </summary>
	public class ValueChangedEventArgs<T> : EventArgs
	{
		readonly T _NewValue;

		public ValueChangedEventArgs(T newValue, IChangeInfo changeInfo)
		{
			_NewValue = newValue;
			ChangeInfo = changeInfo;
		}

		public IChangeInfo ChangeInfo { get; }

		public T GetNewValue() => _NewValue;
	}
}
