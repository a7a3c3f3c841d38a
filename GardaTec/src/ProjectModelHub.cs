/*
 * Computes values from model snapshots on a background queue and delivers them to observers on the
 * UI dispatcher. The hub keeps a lock-guarded list of subscribers, and each subscriber owns one
 * source per value provider. Creating a source, adding an observer or resetting a snapshot
 * enqueues a pass. In that pass every source whose revision changed computes its value off the UI
 * thread and adds a delivery action, and the actions then run as one batch on the dispatcher.
 * Changes pushed while a newer revision awaits delivery are buffered and replayed after the full
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dravidor.IDE.Interfaces.ProjectSystem;
using DravidorDevTools.Documents;
using Dravidor.Core.Tools;

class ProjectModelHub : SearchBase
{
	readonly UiDispatcher _Dispatcher;
	/// <summary>
	/// Work queue fed by PeekModelChanged; it is disposed together with the hub.
	/// </summary>
	readonly RecordingTask _Concurrent = new RecordingTask(null);
	/// <summary>
	/// Subscribers that each pass visits; every access locks on the list itself.
	/// </summary>
	readonly List<ProjectModelSubscriber> _LastPeekedModels = new List<ProjectModelSubscriber>();

	public ProjectModelHub(SystematicScope scope, UiDispatcher dispatcher) : base(scope)
	{
		_Dispatcher = dispatcher;
	}

	void PeekModelChanged()
	{
		_Concurrent.Enqueue(PeekModelChangedInThread);
	}
	void PeekModelChangedInThread()
	{
		try
		{
			ProjectModelSubscriber[] queue;
			// Copied under the lock so subscribers added or disposed during the pass do not
			// disturb the loop.
			lock (_LastPeekedModels)
				queue = _LastPeekedModels.ToArray();

			List<Action> acts = new List<Action>();
			foreach (var ent in queue)
			{
				try
				{
					// A failing subscriber is reported and skipped, so the other subscribers still
					// collect their updates.
					ent.CollectUpdates(acts);
				}
				catch(Exception ex)
				{
					ErrorReporter.ReportException(this, ex, "failed to process project model updates");
				}
			}
			// When no source had a new revision, nothing is sent to the dispatcher.
			if(acts.Count > 0)
			{
				_Dispatcher.Async(
					() =>
					{
						foreach (var act in acts)
						{
							try
							{
								// Each action runs in its own try block, so one failing delivery
								// does not stop the rest of the batch.
								act();
							}
							catch (Exception ex)
							{
								ErrorReporter.ReportException(this, ex, "failed to apply project model updates");
							}
						}
					}, default(DispatchPriority));
			}
		}
		catch { }
	}

	public ProjectModelSubscriber CreateSubscription()
	{
		ProjectModelSubscriber ret = new ProjectModelSubscriber(this);
		lock (_LastPeekedModels)
			_LastPeekedModels.Add(ret);
		return ret;
	}

	bool _Disposed;

	/// <summary>New sources cannot be made once the hub is disposed (its workspace closed).</summary>
	void ThrowIfDisposed()
	{
		if (_Disposed)
			throw new ObjectDisposedException(nameof(ProjectModelHub));
	}

	public override void Dispose()
	{
		// The flag is set first, so CreateSource fails from this point on even while the queue is
		// being disposed.
		_Disposed = true;
		_Concurrent.Dispose();
		base.Dispose();
	}

	public void ClearSubscriptions()
	{
		// Later passes skip the removed subscribers, but the subscribers themselves are not
		// disposed.
		lock (_LastPeekedModels)
			_LastPeekedModels.Clear();
	}

	public class ProjectModelSubscriber : BuildOptions, IModelSourceLookup, IDisposable
	{
		ProjectModelHub _Parent;
		List<IProjectUpdatable> _KnownProviders = new List<IProjectUpdatable>();

		public ProjectModelSubscriber(ProjectModelHub pw)
		{
			_Parent = pw;
		}

		public void Dispose()
		{
			lock (_Parent._LastPeekedModels)
				_Parent._LastPeekedModels.Remove(this);
		}

		public IPushSource<T1, T2> CreateSource<T1, T2>(IValueProvider<T1, T2> provider)
		{
			_Parent.ThrowIfDisposed();
			var ret = new ProjectModelSource<T1, T2>(this, provider);
			lock (_KnownProviders)
				_KnownProviders.Add(ret);
			// A new source starts with _Rev and _RenderedRev both 0, so this pass computes nothing
			// for it until Observe or ResetValue raises the revision.
			_Parent.PeekModelChanged();
			return ret;
		}

		public IPullSource<T1, T2> FindSource<T1, T2>()
		{
			lock (_KnownProviders)
			{
				foreach(var p in _KnownProviders)
				{
					// The first registered source that implements the requested pair of types
					// wins.
					var ret = p as IPullSource<T1, T2>;
					if (ret != null)
						return ret;
				}
			}
			return null;
		}

		public void CollectUpdates(List<Action> layerActions)
		{
			foreach (var p in _KnownProviders)
			{
				try
				{
					p.Apply(layerActions);
				}
				catch(Exception ex)
				{
					ErrorReporter.ReportException(_Parent, ex, "failed to update project model");
				}
			}
		}

		class ProjectModelSource<T1, T2> : IProjectUpdatable, IPushSource<T1, T2>, IPullSource<T1, T2>
		{
			ProjectModelSubscriber _Parent;
			readonly IValueProvider<T1, T2> _Provider;
			/// <summary>
			/// _Rev is raised by Observe and ResetValue, _RenderedRev is the revision last
			/// computed, and _DeliveredRev is the revision last handed to observers. Pushed changes
			/// go straight to observers only while _DeliveredRev equals _Rev.
			/// </summary>
			int _Rev;
			int _RenderedRev;
			int _DeliveredRev;
			ModelSnapshot _Snapshot;
			readonly object _ChangeLock = new object();
			readonly List<T2> _PendingValues = new List<T2>();
			readonly List<ObserverEntry> _Watchers = new List<ObserverEntry>();

			public ProjectModelSource(ProjectModelSubscriber parent, IValueProvider<T1, T2> provider)
			{
				_Parent = parent;
				_Provider = provider;
			}

			public void Apply(List<Action> layerActions)
			{
				ModelSnapshot snapshot;
				int rev;
				lock (_ChangeLock)
				{
					rev = _Rev;
					// Already computed for this revision, so the source adds no action.
					if (rev == _RenderedRev)
						return;
					// Reads the latest snapshot and keeps it in place, so a refresh forced by a
					// new observer computes from the same state.
					snapshot = _Snapshot;
				}

				// Computed outside the lock, so a slow provider does not block PushValue or
				// Observe.
				T1 value = _Provider.ComputeValue(snapshot);
				lock (_ChangeLock)
				{
					_RenderedRev = rev;
				}
				layerActions.Add(() =>
				{
					NotifyObservers(rev, value);
				});
			}

			void NotifyObservers(int version, T1 value)
			{
				ObserverEntry[] watchers;
				T2[] pending;
				lock (_ChangeLock)
				{
					// Drops a stale result: if the value was computed at revision 3 but a reset
					// raised _Rev to 4 before the dispatcher ran, nothing is delivered and the
					// pass for revision 4 delivers instead.
					if (version != _Rev)
						return;
					watchers = _Watchers.ToArray();
					_DeliveredRev = version;
					pending = _PendingValues.ToArray();
					_PendingValues.Clear();
				}

				foreach (var w in watchers)
				{
					try
					{
						// Each watcher gets the full value first and then the buffered changes, in
						// the order they were pushed.
						w.observer.OnValue(value);
						foreach (var v in pending)
							w.observer.OnChange(v);
					}
					catch (Exception ex)
					{
						ErrorReporter.ReportException(_Parent._Parent, ex, "failed to load " + w.observer);
					}
				}
			}

			public void PushValue(T2 value)
			{
				if (value == null)
					return;
				ObserverEntry[] watchers;
				lock (_ChangeLock)
				{
					// Buffers the change while a newer revision is still undelivered; for example,
					// with _DeliveredRev 2 and _Rev 3 the change waits for NotifyObservers.
					if (_DeliveredRev != _Rev)
					{
						_PendingValues.Add(value);
						return;
					}
				}
				lock (_ChangeLock)
					watchers = _Watchers.ToArray();

				foreach (var w in watchers)
				{
					try
					{
						w.observer.OnChange(value);
					}
					catch
					{
					}
				}
			}

			public IDisposable Observe(IValueObserver<T1, T2> observer)
			{
				if (observer == null)
					return null;
				var ent = new ObserverEntry(observer);
				lock (_ChangeLock)
				{
					// Raising the revision makes the next pass deliver a full value, which goes to
					// every current watcher, not only the new one.
					_Rev++;
					_Watchers.Add(ent);
				}
				_Parent._Parent.PeekModelChanged();
				// Disposing the returned handle only removes the watcher and does not enqueue a
				// pass.
				return new DisposeHelper(() =>
				{
					lock (_ChangeLock)
						_Watchers.Remove(ent);
				});
			}

			public void ResetValue(ModelSnapshot snapshot)
			{
				lock (_ChangeLock)
				{
					_Rev++;
					_Snapshot = snapshot;
					// Pending changes are discarded, because the full value computed from the new
					// snapshot replaces them.
					_PendingValues.Clear();
				}
				_Parent._Parent.PeekModelChanged();
			}

			class ObserverEntry
			{
				public readonly IValueObserver<T1, T2> observer;
				public ObserverEntry(IValueObserver<T1, T2> observer)
				{
					this.observer = observer;
				}
			}
		}
	}

	interface IProjectUpdatable
	{
		void Apply(List<Action> layerActions);
	}
}
