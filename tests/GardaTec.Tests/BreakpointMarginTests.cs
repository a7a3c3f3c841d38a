using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dravidor.GUI.Portable.AdvancedEditor;
using DravidorDevTools.Debugging;
using DravidorDevTools.Documents;
using Xunit;

namespace GardaTec.Tests
{
    public class BreakpointMarginTests
    {
        class Shell : IHostShell
        {
            public void Log<T>(ISystematicNode source, T payload, string message, LogFlags flags = default) where T : Enum { }
            public void LogError(ISystematicNode source, string message, Exception exception, ErrorCategory category = default) => throw exception ?? new Exception(message);
            public void ReportException(Exception exception) => throw exception;
        }

        /// <summary>The breakpoint state of each line the margin shows (what it draws from): B for a breakpoint, - for none.</summary>
        static string Shown(BreakpointMarginControl margin)
        {
            var entries = (Array)typeof(BreakpointMarginControl).GetField("_contexts", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(margin);
            return string.Concat(entries.Cast<object>().Select(e => ((BreakpointStateSummary)e.GetType().GetProperty("Summary").GetValue(e)).Breakpoint == ObservableBreakpointState.None ? '-' : 'B'));
        }

        [AvaloniaFact]
        public void BreakpointShowsInTheMarginAndAClickInTheMarginAddsOne()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var file = Path.Combine(dir, "main.c");
            File.WriteAllText(file, "int main()\n{\n    int x = 1;\n    return x;\n}\n");
            var ws = new MainWorkspace(new BaseDirectories(dir, dir, false), new ViewDescriptor("Test", "Test", "Test"), new Shell(), (IApplicationServices)new AppHost("Test", typeof(BreakpointMarginTests).Assembly, null), "");
            var path = new DocumentPath(file);

            // As the IDE's document presenter joins them.
            var host = (TextDocumentView)ws.documents.OpenDocument(null, path, null, OpenOptions.Activate, null).Document;
            var pane = new EditorDocument5(host, host.Metadata, true, null, null);
            var binding = ws.debugger.CreateDocumentCommands(host.Document, pane, out DocumentBreakpointLocation breakpoints);
            var editor = new AdvancedEditorPresenter(pane, (AdvancedEditorPresenter.AdvancedEditorPresenterFlags)3);
            var margin = new BreakpointMarginControl(null, editor, breakpoints, ws.debugger.Breakpoints);
            margin.MarginClicked += (control, args) =>
                args.Handled = ws.debugger.Breakpoints.ToggleAtWithModifiers(path, args.LineNumber, editor.GetPortableKeyModifiers());
            editor.AddEditorBar(margin, true);
            binding.Changed += (sender, e) => editor.InvalidateEverything();

            ws.debugger.Breakpoints.ToggleAt(path, new DravidorDevTools.Editor.Coordinates.SourceCoordinates(2, 0), BreakpointManager3.ToggleAction.Toggle);
            var window = new Window { Width = 400, Height = 200, Content = editor };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("--B---", Shown(margin));

            var lineHeight = editor.GlyphFactory.LineHeight;
            var at = margin.TranslatePoint(new Point(3, lineHeight * 3.5), window).Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("--BB--", Shown(margin));
        }
    }
}
