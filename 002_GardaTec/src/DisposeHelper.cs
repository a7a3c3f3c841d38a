using System;
using System.Collections.Generic;

/// <summary>
/// Runs an action when disposed, once; and helpers that dispose objects held in fields.
/// </summary>
public class DisposeHelper : IDisposable
{
	Action _OnDispose;

	public DisposeHelper(Action onDispose)
	{
		_OnDispose = onDispose;
	}

	/// <summary>
	/// The action runs on the first call only, so a handle disposed twice undoes its work once.
	/// </summary>
	public void Dispose()
	{
		var action = _OnDispose;
		_OnDispose = null;
		action?.Invoke();
	}

	/// <summary>
	/// Disposes the object in the field, if any, and clears the field.
	/// </summary>
	public static void Dispose<T>(ref T field) where T : class, IDisposable
	{
		var obj = field;
		field = null;
		obj?.Dispose();
	}

	/// <summary>
	/// Disposes the object in the field and puts the new one in its place, unless it is the same.
	/// </summary>
	public static void Replace<T>(ref T field, T newValue) where T : class, IDisposable
	{
		if (ReferenceEquals(field, newValue))
			return;
		var old = field;
		field = newValue;
		old?.Dispose();
	}

	/// <summary>
	/// Disposes every object of the sequence; null entries are skipped.
	/// </summary>
	public static void DisposeAll<T>(IEnumerable<T> objects) where T : IDisposable
	{
		if (objects == null)
			return;
		foreach (var obj in objects)
			obj?.Dispose();
	}

	/// <summary>
	/// Disposes every object of the array in the field and clears the field.
	/// </summary>
	public static void DisposeAll<T>(ref T[] field) where T : IDisposable
	{
		var objects = field;
		field = null;
		DisposeAll(objects);
	}
}
