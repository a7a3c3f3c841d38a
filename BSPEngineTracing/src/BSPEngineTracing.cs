/*
 * Defines the value types a tracing engine passes around: target parameters (pointer and maximum
 * string size), error event arguments carrying an exception and a fatality flag, an abstract
 * resolved tracepoint location whose fixed-address variant compares by value, and exception,
 * snapshot, event-base and warning types, several of which declare no members.
 */
namespace BSPEngine.Tracing
{
    public struct TraceTargetParameters
    {
        public int PointerSize;
        public int MaxStringSize;

        public TraceTargetParameters(int pointerSize, int maxStringSize)
        {
            PointerSize = pointerSize;
            MaxStringSize = maxStringSize;
        }
    }

    public class LowLevelTraceErrorEventArgs : System.EventArgs
    {
        public System.Exception Exception;
        public bool IsFatal;

        public LowLevelTraceErrorEventArgs(System.Exception exception, bool isFatal)
        {
            Exception = exception;
            IsFatal = isFatal;
        }
    }

    public abstract class ResolvedTracepointLocation
    {
        /// <summary>
        /// Redeclaring these as abstract forces every subclass to supply its own value-based
        /// equality and hash.
        /// </summary>
        public abstract override int GetHashCode();
        public abstract override bool Equals(object obj);

        protected ResolvedTracepointLocation()
        {
        }

        /// <summary>
        /// Two instances are equal only when both Address and IsFunction match, and Equals returns
        /// false for null or any other type.
        /// </summary>
        public class FixedAddress : ResolvedTracepointLocation
        {
            public readonly ulong Address;
            public readonly bool IsFunction;

            public FixedAddress(ulong value, bool isFunction)
            {
                Address = value;
                IsFunction = isFunction;
            }

            public override bool Equals(object obj)
            {
                var other = obj as FixedAddress;
                return other != null && Address == other.Address && IsFunction == other.IsFunction;
            }

            public override int GetHashCode()
            {
                // Each step multiplies by a constant and adds a field hash; unchecked lets
                // overflow wrap instead of throwing. Hashing exactly the fields Equals compares
                // keeps equal objects' hashes equal.
                var hc = 2043092676;
                hc = unchecked((hc * -1521134295) + Address.GetHashCode());
                hc = unchecked((hc * -1521134295) + IsFunction.GetHashCode());
                return hc;
            }

            public override string ToString()
            {
                // Address 0x1000 with IsFunction true gives "0x0000000000001000 [function]"; with
                // false the trailing space remains.
                return $"0x{Address:x16} " + (IsFunction ? "[function]" : "");
            }
        }
    }

    public class NotInstrumentedForTracingException : System.Exception
    {
        public NotInstrumentedForTracingException() { }
    }

    public class TracingMemoryLayoutSnapshot
    {
        public TracingMemoryLayoutSnapshot() { }
    }

    public abstract class IntegratedTracingEvent
    {
        protected IntegratedTracingEvent() { }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class LowLevelTraceWarning
    {
        public string Message;
        public string HelpURL;

        /// <summary>
        /// HelpURL is left out of the text.
        /// </summary>
        public override string ToString()
        {
            return Message;
        }

        public LowLevelTraceWarning() { }
    }
}
