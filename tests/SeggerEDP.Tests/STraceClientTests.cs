using System.Linq;
using BSPEngine;
using JLinkGDBServerStub;
using SeggerEDP;
using Xunit;

namespace SeggerEDP.Tests
{
	public class STraceClientTests
	{
		static readonly string[] Trace =
		{
			"08000100", "08000102", "08000104", "08000106 skip", "08000108",
			"08000100", "08000102", "08000104", "08000106", "08000200", "08000202",
		};

		[Fact]
		public void StatisticsComeFromTheServersTrace()
		{
			using var server = new STraceServer(0, TracedInstruction.Parse(Trace));
			var tracer = (IInstructionTracer2)new SeggerDebugController().CreateInstructionTracer(server.Port, new SeggerDebugSettings { STraceConfigurationLine = "ETM" });

			using var stats = tracer.StartStatisticalTracing();
			var range = stats.QueryInstructionRangeStatistics(InstructionStatisticsType.Fetch | InstructionStatisticsType.Execute | InstructionStatisticsType.Skip, 0x08000100, 10);

			Assert.Equal(new ulong[] { 2, 2, 2, 2, 1 }, range.Fetch.PerOffset);
			Assert.Equal(9UL, range.Fetch.Total);
			Assert.Equal(new ulong[] { 2, 2, 2, 1, 1 }, range.Exec.PerOffset);
			Assert.Equal(1UL, range.Skip.Total);
			Assert.Equal(new ulong[] { 0x08000100, 0x08000200 }, tracer.GetRecentAddresses(4).Addresses);
			stats.Stop();
		}

		[Fact]
		public void QueryAfterStopReportsTheServersError()
		{
			using var server = new STraceServer(0, TracedInstruction.Parse(Trace));
			var tracer = new SeggerDebugController().CreateInstructionTracer(server.Port, null);
			var stats = tracer.StartStatisticalTracing();
			stats.Stop();

			var ex = Assert.Throws<System.Exception>(() => stats.QueryInstructionRangeStatistics(InstructionStatisticsType.Fetch, 0x08000100, 4));
			Assert.Contains("error -1", ex.Message);
		}
	}
}
