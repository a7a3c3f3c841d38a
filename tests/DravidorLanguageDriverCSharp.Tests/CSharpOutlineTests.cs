using System;
using System.IO;
using System.Linq;
using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.SemanticOutline;
using Xunit;

/// <summary>The C# driver as the IDE joins it: found by the component registry, parsing through the language system.</summary>
public class CSharpOutlineTests : IDisposable
{
	class NotCancelled : CancelFlag
	{
		public bool dv() => false;
	}

	readonly string _Dir = Path.Combine(Path.GetTempPath(), "cv-csharp-" + Guid.NewGuid().ToString("N"));
	readonly MainWorkspace _Workspace;

	public CSharpOutlineTests()
	{
		Directory.CreateDirectory(_Dir);
		var logger = new DiagnosticsLogger();
		// The resources (component) directory is where the driver's assembly lies, as beside the IDE.
		_Workspace = new MainWorkspace(new BaseDirectories(_Dir, AppContext.BaseDirectory, false), new ViewDescriptor("CodeVROOM", "CodeVROOM", "CodeVROOM"), logger, new AppHost("CodeVROOM", typeof(CSharpOutlineTests).Assembly, null), "", new CommandHost(logger));
	}

	public void Dispose() => Directory.Delete(_Dir, true);

	WrappedSemanticOutline OpenOutline(string text, out IndexSettings driver)
	{
		var file = Path.Combine(_Dir, "Program.cs");
		File.WriteAllText(file, text);
		var snapshot = _Workspace.LanguageSystem.OpenOutline(new DocumentPath(file), false, default(DocumentPath), out driver);
		return snapshot.GetOutline(new NotCancelled());
	}

	static string Describe(RootedSemanticOutlineNode node) => $"{node.Name} {node.EntireRange.InclusiveStart.Line}:{node.EntireRange.InclusiveStart.CharOffset}-{node.EntireRange.ExclusiveEnd.Line}:{node.EntireRange.ExclusiveEnd.CharOffset}";

	[Fact]
	public void OutlinesACSharpFileAndIndexesItsMethods()
	{
		var language = Assert.Single(_Workspace.LanguageSystem.GetAllDriverInfos(), l => l.Value == "csharp");
		Assert.Equal("C#", language.DisplayName);
		Assert.True(language.SupportsOutline);

		var outline = OpenOutline(string.Join("\n",
			"using System;",
			"Console.WriteLine(new Greeter().Greet());",
			"return;",
			"namespace Demo",
			"{",
			"    class Greeter",
			"    {",
			"        public string Greet() => \"hello\";",
			"        void Log(string text) { }",
			"    }",
			"    class Counter { int Next() { return 1; } }",
			"}"), out var driver);

		Assert.Equal("csharp", driver.zz());
		Assert.Equal(new[] { "Top-level statements 1:0-2:7", "Demo 3:0-11:1" }, outline.TopLevelNodes.AllNodes.Select(Describe));
		Assert.Equal(new[] { "Console.WriteLine(new Greeter().Greet()); 1:0-1:41", "return; 2:0-2:7" }, outline.TopLevelNodes.AllNodes[0].ChildNodes.AllNodes.Select(Describe));
		var demo = outline.TopLevelNodes.AllNodes[1];
		Assert.Equal(new[] { "Greeter 5:4-9:5", "Counter 10:4-10:46" }, demo.ChildNodes.AllNodes.Select(Describe));
		Assert.Equal(new[] { "Greet 7:8-7:41", "Log 8:8-8:33" }, demo.ChildNodes.AllNodes[0].ChildNodes.AllNodes.Select(Describe));
	}
}
