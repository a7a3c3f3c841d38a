using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Dravidor.GUI.Portable.AdvancedEditor;
using DravidorDevTools.Debugging;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;
using Xunit;

/// <summary>
/// The breakpoint margin of a source file's editor, joined as the IDE's document presenter joins it
/// (DocumentPresenterFactory.CreatePresenter and DocumentPresenter.PrepareCommandTargets, which are
/// WPF): the margin shows the breakpoint of each line, and a click on a line toggles it.
/// </summary>
public class BreakpointMarginTests : IDisposable
{
	readonly IdeCore _Core = new IdeCore();
	readonly string _Dir = Directory.CreateTempSubdirectory("breakpoints").FullName;

	public void Dispose()
	{
		_Core.Dispose();
		Directory.Delete(_Dir, true);
	}

	[AvaloniaFact]
	public void AClickInTheMarginTogglesTheBreakpointItShowsOnThatLine()
	{
		var file = Path.Combine(_Dir, "main.c");
		File.WriteAllText(file, "int main()\n{\n    int x = 1;\n    return x;\n}\n");
		var ws = _Core.Start();
		var path = new DocumentPath(file);
		var host = (TextDocumentView)ws.documents.OpenDocument(null, path, null, OpenOptions.Activate, null).Document;
		var editingParameters = ws.LanguageSystem.semanticOutlineHost.GetTracker(path);
		var pane = new EditorDocument5(host, host.Metadata, true, editingParameters, ErrorReporter.CreateLogger<DocumentChange>(ws, default(DocumentChange)));
		var editor = new AdvancedEditorPresenter(pane, (AdvancedEditorPresenter.AdvancedEditorPresenterFlags)3);
		var binding = ws.debugger.CreateDocumentCommands(host.Document, pane, out DocumentBreakpointLocation breakpoints);
		var margin = new BreakpointMarginControl(null, editor, breakpoints, ws.debugger.Breakpoints);
		// What the margin shows on the line it was clicked on (B for a breakpoint), before the click toggles it.
		var shown = new List<string>();
		margin.MarginClicked += (control, args) => shown.Add(args.LineNumber + (breakpoints.Find(args.Line).Breakpoint == ObservableBreakpointState.None ? "-" : "B"));
		margin.MarginClicked += (control, args) =>
			args.Handled = ws.debugger.Breakpoints.ToggleAtWithModifiers(path, args.LineNumber, editor.GetPortableKeyModifiers());
		editor.AddEditorBar(margin, true);
		binding.Changed += (sender, e) => editor.InvalidateEverything();

		ws.debugger.Breakpoints.ToggleAt(path, new SourceCoordinates(2, 0), BreakpointManager3.ToggleAction.Toggle);
		var window = new Window { Width = 400, Height = 200, Content = editor };
		window.Show();
		Dispatcher.UIThread.RunJobs();
		void Click(int line)
		{
			var at = margin.TranslatePoint(new Point(3, editor.GlyphFactory.LineHeight * (line + 0.5)), window).Value;
			window.MouseDown(at, MouseButton.Left);
			window.MouseUp(at, MouseButton.Left);
			Dispatcher.UIThread.RunJobs();
		}
		Click(2);
		Click(3);
		Click(3);

		Assert.Equal(new[] { "2B", "3-", "3B" }, shown);
	}
}
