/*
 * Defines a test's identity (assembly, class and variant) and the list of results from one run.
 */
namespace Dravidor.IDE.GUI.IntegrationTests
{
	public struct IntegrationTestID
	{
		public string Assembly, Class, Variant;
		public override string ToString()
		{
			return Assembly + ":" + Class + ":" + Variant;
		}
	}
	public class TestRunReport
	{
		public TestResult[] TestResults;
	}
}
