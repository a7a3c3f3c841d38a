using System;

namespace Dravidor.Core.Tools
{
    public static class TimeHelpers
    {
        /// <summary>True when at least <paramref name="milliseconds"/> have passed since <paramref name="time"/>.</summary>
        public static bool HasElapsedSince(DateTime time, int milliseconds) => (DateTime.Now - time).TotalMilliseconds >= milliseconds;
    }
}
