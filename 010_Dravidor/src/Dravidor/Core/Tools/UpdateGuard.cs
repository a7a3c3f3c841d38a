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

        public IDisposable ApplyTemporarily()
        {
            _count++;
            return new Token(this);
        }

        public IDisposable Acquire() => ApplyTemporarily();

        public IDisposable UseRaii() => ApplyTemporarily();

        sealed class Token : IDisposable
        {
            UpdateGuard _guard;

            public Token(UpdateGuard guard) => _guard = guard;

            public void Dispose()
            {
                if (_guard != null)
                    _guard._count--;
                _guard = null;
            }
        }
    }
}
