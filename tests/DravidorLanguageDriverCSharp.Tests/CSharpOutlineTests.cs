using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Parsing.SemanticOutline;
using DravidorDevTools.SymbolIndexes;
using Xunit;

/// <summary>
/// The C# driver as the IDE joins it: the component registry finds it beside the IDE, and the
/// language system parses C# files with it, for their outlines and for the symbol index.
/// </summary>
public class CSharpOutlineTests : IDisposable
{
	class NotCancelled : CancelFlag
	{
		public bool WasCancelled() => false;
	}

	/// <summary>A parse request of an open document, as its editor makes it.</summary>
	class ParseRequest : DocumentParsing.IParseRequest
	{
		public DocumentParsing.ParseFlags ReparseFlags => DocumentParsing.ParseFlags.Outline;
		public ParseRequestData EditContext { get; set; }
	}

	readonly string _Dir = Path.Combine(Path.GetTempPath(), "cv-csharp-" + Guid.NewGuid().ToString("N"));
	readonly MainWorkspace _Workspace;

	public CSharpOutlineTests()
	{
		Directory.CreateDirectory(_Dir);
		var logger = new DiagnosticsLogger();
		// The component directory is where the driver's assembly lies, as beside the IDE. The IDE
		// keeps its settings (the recent workspaces) in a folder of their own, ~/.cv-csharp-...
		_Workspace = new MainWorkspace(new BaseDirectories(_Dir, AppContext.BaseDirectory, false), new ViewDescriptor("CodeVROOM", Path.GetFileName(_Dir), "CodeVROOM"), logger, new AppHost("CodeVROOM", typeof(CSharpOutlineTests).Assembly, null), "", new CommandHost(logger));
	}

	public void Dispose()
	{
		if (Directory.Exists(_Workspace.AppDataFolder))
			Directory.Delete(_Workspace.AppDataFolder, true);
		Directory.Delete(_Dir, true);
	}

	string WriteFile(params string[] lines)
	{
		var file = Path.Combine(_Dir, "Program.cs");
		File.WriteAllText(file, string.Join("\n", lines));
		return file;
	}

	WrappedSemanticOutline OpenOutline(string file, out IndexSettings driver)
		=> _Workspace.LanguageSystem.OpenOutline(new DocumentPath(file), false, default(DocumentPath), out driver).GetOutline(new NotCancelled());

	static string[] Describe(RootedOutlineNodeCollection nodes) => nodes.AllNodes.Select(n => $"{n.Name} {n.EntireRange.InclusiveStart.Line}:{n.EntireRange.InclusiveStart.CharOffset}-{n.EntireRange.ExclusiveEnd.Line}:{n.EntireRange.ExclusiveEnd.CharOffset}").ToArray();

	static IEnumerable<DiscoveredGlobalSymbolNodeBase> AllNodes(IEnumerable<DiscoveredGlobalSymbolNodeBase> nodes) => nodes.SelectMany(n => new[] { n }.Concat(AllNodes(n.GetChildren())));

	static readonly string[] Program =
	{
		"using System;",
		"Console.WriteLine(new Demo.Greeter().Greet());",
		"return;",
		"namespace Demo",
		"{",
		"    class Greeter",
		"    {",
		"        public string Greet() => \"hello\";",
		"        void Log(string text) { }",
		"    }",
		"    class Counter { int Next() { return 1; } }",
		"}",
	};

	[Fact]
	public void OutlinesACSharpFile()
	{
		var language = Assert.Single(_Workspace.LanguageSystem.GetAllDriverInfos(), l => l.Value == "csharp");
		Assert.Equal("C#", language.DisplayName);
		Assert.True(language.SupportsOutline);

		var outline = OpenOutline(WriteFile(Program), out var driver);

		Assert.Equal("csharp", driver.GetLanguageID());
		Assert.Equal(new[] { "Top-level statements 1:0-2:7", "Demo 3:0-11:1" }, Describe(outline.TopLevelNodes));
		Assert.Equal(new[] { "Console.WriteLine(new Demo.Greeter().Greet()); 1:0-1:46", "return; 2:0-2:7" }, Describe(outline.TopLevelNodes.AllNodes[0].ChildNodes));
		var demo = outline.TopLevelNodes.AllNodes[1];
		Assert.Equal(new[] { "Greeter 5:4-9:5", "Counter 10:4-10:46" }, Describe(demo.ChildNodes));
		Assert.Equal(new[] { "Greet 7:8-7:41", "Log 8:8-8:33" }, Describe(demo.ChildNodes.AllNodes[0].ChildNodes));
	}

	[Fact]
	public void FindsEveryMatchOfAMethodThroughTheSymbolIndexInOrder()
	{
		var file = WriteFile(Program);
		var other = Path.Combine(_Dir, "Clock.cs");
		File.WriteAllText(other, "namespace Demo { class Clock { void Log(string text) { } } }");
		_Workspace.workspace.OpenWorkspaceFile(_Dir, false);
		SymbolSearch.SymbolSearchResultEventArgs result = null;
		_Workspace.navigator.ScheduleIndexing(_Workspace.LanguageSystem.GetSourceByLanguageId("csharp"), new SymbolSearch(_Workspace.ProductVersion, new LookupRequest("Log"), r => result = r));
		for (int i = 0; i < 200 && result?.IsFinal != true; i++)
		{
			Avalonia.Threading.Dispatcher.UIThread.RunJobs();
			System.Threading.Thread.Sleep(50);
		}

		Assert.True(result?.IsFinal);
		// Each match stands under its parent, and the children of a parent are in name order.
		var demo = Assert.Single(result.Symbols);
		Assert.Equal(new[] { "Clock", "Greeter" }, demo.GetChildren().Select(n => n.Name));
		var matches = AllNodes(result.Symbols).OfType<ISymbolNodePresenter>().ToArray();
		Assert.Equal(new[] { "Demo::Clock::Log", "Demo::Greeter::Log" }, matches.Select(m => m.GetIndexableName().GetKey(KeyFormat.Full)));
		Assert.Equal(new[] { new DocumentPath(other) }, matches[0].IndexNode.GetFiles());
		Assert.Equal(new[] { new DocumentPath(file) }, matches[1].IndexNode.GetFiles());
	}

	[Fact]
	public void OutlinesWhatRoslynRecoversFromASyntaxError()
	{
		var outline = OpenOutline(WriteFile(
			"class Broken",
			"{",
			"    void Good() { }",
			"    int ;",
			"    void Unfinished(int x",
			"    int Count;",
			"}",
			"class Next { }"), out _);

		// Roslyn recovers the declarations around the errors: the field without a name is left
		// out, and the unclosed parameter list runs on over the next line, so Count is lost in it.
		Assert.Equal(new[] { "Broken 0:0-6:1", "Next 7:0-7:14" }, Describe(outline.TopLevelNodes));
		Assert.Equal(new[] { "Good 2:4-2:19", "Unfinished 4:4-5:14" }, Describe(outline.TopLevelNodes.AllNodes[0].ChildNodes));
	}

	[Fact]
	public void AnswersAnOpenDocumentsParseWithItsOutlineAndColoursItsLines()
	{
		var backend = _Workspace.LanguageSystem.GetSourceByLanguageId("csharp").CreateBackend(null, null);
		var request = new ParseRequest { EditContext = new ParseRequestData(new DocumentPath(Path.Combine(_Dir, "Open.cs")), "class Open { void Edited() { } }", default(SourceCoordinates), 7, default(LexToken), null, null) };

		var outline = backend.Annotator.QueryParse(request).Run(null).GetOutline();

		var type = Assert.Single(outline.TopLevelNodes);
		Assert.Equal("Open", type.Name.PrimaryName);
		Assert.Equal("Edited", Assert.Single(type.ChildNodes).Name.PrimaryName);

		LexerState state = null;
		string Colour(string line) => string.Join(" ", backend.Tokenizer.TokenizeLine(new LexerLineInput(line, 0, null, null, default(ScanFlags), default(DocumentPath)), ref state)
			.Select(t => t.Chunk.RawValueForColorMapping + ":" + t.GetText(null)));
		Assert.Equal("Comment:/* open", Colour("/* open"));
		Assert.Equal("Comment: closed */ Keyword:int Identifier:x Operator:= Number:0x1F Operator:; Comment:// done", Colour(" closed */ int x = 0x1F; // done"));
		Assert.Equal("Keyword:var Identifier:s Operator:= String:@\"a\\\" Operator:+ String:\"b\\\"c\"", Colour("var s = @\"a\\\" + \"b\\\"c\""));
	}
}
