using System;

namespace Dravidor.Core.Tools
{
    /// <summary>
    /// A re-entrancy counter: while applied, handlers can tell that a programmatic update is running
    /// and skip reacting to it. Each application is released by disposing the returned token.
    /// </summary>
    public class UpdateGuard
    {
        int _count;

        public bool IsApplied => _count > 0;

        public bool IsActive() => IsApplied;

        public IDisposable ApplyTemporarily() => Acquire();

        /// <summary>Applies the guard until the token is disposed; the token tells whether this acquisition applied it.</summary>
        public Token Acquire()
        {
            _count++;
            return new Token(this, _count == 1);
        }

        public IDisposable UseRaii() => ApplyTemporarily();

        public sealed class Token : IDisposable
        {
            UpdateGuard _guard;

            /// <summary>True for the acquisition that took the guard from not applied to applied.</summary>
            public bool IsOutermost { get; }

            internal Token(UpdateGuard guard, bool isOutermost)
            {
                _guard = guard;
                IsOutermost = isOutermost;
            }

            public void Dispose()
            {
                if (_guard != null)
                    _guard._count--;
                _guard = null;
            }
        }
    }
}
