using System;

namespace GardaTec.Debugging.Tracing.Auxiliary
{
	/// <summary>
	/// Lets only the outermost of nested calls run: Lock() gives a scope that is true for the call
	/// that took the lock and false for the calls made while it is held; disposing the scope that
	/// took it releases it.
	/// </summary>
	public class RecursionBreaker
	{
		bool _IsHeld;

		public Scope Lock()
		{
			if (_IsHeld)
				return new Scope(null);
			_IsHeld = true;
			return new Scope(this);
		}

		public readonly struct Scope : IDisposable
		{
			readonly RecursionBreaker _Owner;

			internal Scope(RecursionBreaker owner) => _Owner = owner;

			public static implicit operator bool(Scope scope) => scope._Owner != null;

			public void Dispose()
			{
				if (_Owner != null)
					_Owner._IsHeld = false;
			}
		}
	}
}
