using System;

namespace BSPEngine
{
    [Flags]
    public enum InstructionStatisticsType
    {
        Fetch = 1,
        Execute = 2,
        Skip = 8,
    }

    /// <summary>
    /// Counters of one kind for a range of instructions: one per instruction and their total.
    /// </summary>
    public class InstructionCounts
    {
        public ulong Total;
        public ulong[] PerOffset;
    }

    public class InstructionRangeStatistics
    {
        public ulong Address;
        public int SizeInInstructions;
        public InstructionCounts Fetch, Exec, Skip;
    }

    public class RecentAddressDump
    {
        public ulong[] Addresses;
        public bool BranchesOnly;
    }

    /// <summary>
    /// Statistics of a whole trace, grouped by function.
    /// </summary>
    public class StructuredTraceStatistics
    {
    }

    public interface IStatisticalInstructionTracer : IDisposable
    {
        StructuredTraceStatistics Statistics { get; }
        InstructionRangeStatistics QueryInstructionRangeStatistics(InstructionStatisticsType type, ulong address, int sizeInBytes);
        void Stop();
    }

    /// <summary>
    /// Instruction tracing offered by a debug probe.
    /// </summary>
    public interface IInstructionTracer
    {
        int InstructionSizeInBytes { get; }
        IStatisticalInstructionTracer StartStatisticalTracing();
        event Action<Exception> Exception;
    }

    public interface IInstructionTracer2 : IInstructionTracer
    {
        RecentAddressDump GetRecentAddresses(int count);
    }
}
