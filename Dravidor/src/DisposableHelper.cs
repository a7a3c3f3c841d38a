using System;
using System.Collections.Generic;

/// <summary>
/// An IDisposable that runs an action once, and helpers that dispose an object held in a field
/// and clear or replace it, or every object of a sequence.
/// </summary>
public sealed class DisposableHelper : IDisposable
{
    Action _onDispose;

    public DisposableHelper(Action onDispose) => _onDispose = onDispose;

    public void Dispose()
    {
        var action = _onDispose;
        _onDispose = null;
        action?.Invoke();
    }

    public static void Dispose<T>(ref T obj) where T : class, IDisposable
    {
        var old = obj;
        obj = null;
        old?.Dispose();
    }

    /// <summary>Disposes the object in the field and puts <paramref name="newValue"/> in its place.</summary>
    public static void Replace<T>(ref T obj, T newValue) where T : class, IDisposable
    {
        var old = obj;
        obj = newValue;
        if (!ReferenceEquals(old, newValue))
            old?.Dispose();
    }

    /// <summary>Disposes every object of the sequence; null entries are skipped.</summary>
    public static void DisposeAll<T>(IEnumerable<T> objects) where T : IDisposable
    {
        if (objects == null)
            return;
        foreach (var obj in objects)
            obj?.Dispose();
    }

    /// <summary>Disposes every object of the array in the field and clears the field.</summary>
    public static void DisposeAll<T>(ref T[] field) where T : IDisposable
    {
        var objects = field;
        field = null;
        DisposeAll(objects);
    }
}
