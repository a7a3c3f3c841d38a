using System;
using Dravidor.Core.Tools;

/// <summary>
/// A preferences object stored with a workspace. Listeners get a LoadedChunk event when the
/// workspace's stored value has been loaded and a ChunkUpdate when the value is changed. The
/// Get*, Load and Add*/Remove* forms are the call forms that its users have for the value and
/// the event.
/// </summary>
public interface IPageCollectionSource<T>
{
	T Value { get; }
	event TypedEventHandler<IPageCollectionSource<T>, ChunkEvent<T>> ChunkEvent;

	T GetValue() => Value;
	T GetCurrent() => Value;
	T Load() => Value;
	T GetHybridCopy() => Value;
	T FindEffectiveChunk() => Value;

	void AddChunkHandler(TypedEventHandler<IPageCollectionSource<T>, ChunkEvent<T>> handler) => ChunkEvent += handler;
	void RemoveChunkHandler(TypedEventHandler<IPageCollectionSource<T>, ChunkEvent<T>> handler) => ChunkEvent -= handler;
	void AddHandler(TypedEventHandler<IPageCollectionSource<T>, ChunkEvent<T>> handler) => ChunkEvent += handler;
	void RemoveHandler(TypedEventHandler<IPageCollectionSource<T>, ChunkEvent<T>> handler) => ChunkEvent -= handler;

	event TypedEventHandler<IPageCollectionSource<T>, ChunkEvent<T>> PropertyChanged
	{
		add => ChunkEvent += value;
		remove => ChunkEvent -= value;
	}

	event TypedEventHandler<IPageCollectionSource<T>, ChunkEvent<T>> ValueChanged
	{
		add => ChunkEvent += value;
		remove => ChunkEvent -= value;
	}
}

/// <summary>
/// What happened to a workspace's preferences object.
/// </summary>
public abstract class ChunkEvent<T> : EventArgs
{
	/// <summary>
	/// The stored value was loaded with the workspace.
	/// </summary>
	public class LoadedChunk : ChunkEvent<T>
	{
		public LoadedChunk(T value) => NewValue = value;

		public T NewValue { get; }
	}

	/// <summary>
	/// The value was changed; FirstTargetCopy and NewPreferences are the names that some
	/// listeners use for the new value.
	/// </summary>
	public class ChunkUpdate : ChunkEvent<T>
	{
		public ChunkUpdate(T value) => NewValue = value;

		public T NewValue { get; }
		public T FirstTargetCopy => NewValue;
		public T NewPreferences => NewValue;
	}
}

/// <summary>
/// Workspace settings kept only in memory, with their defaults (a new T): what a view uses while
/// no workspace is open to store them in. Changes are not saved anywhere.
/// </summary>
public class DefaultWorkspaceSettings<T> : IPageCollectionSource<T> where T : class, new()
{
	public T Value { get; } = new T();

	public event TypedEventHandler<IPageCollectionSource<T>, ChunkEvent<T>> ChunkEvent;

	/// <summary>Tells the handlers that the value was changed in place.</summary>
	public void NotifyChanged() => ChunkEvent?.Invoke(this, new ChunkEvent<T>.ChunkUpdate(Value));
}
