/*
 * Contract for a string that can be read and written, which is also a lock handle and is
 * disposable.
 */
using System;

namespace Dravidor.GUI.Portable.Lists;

public interface IStringEditingContext : ILockHandle, IDisposable
{
    string Text { get; set; }
}
