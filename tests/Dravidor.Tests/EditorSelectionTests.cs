using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dravidor.GUI.Portable.AdvancedEditor;
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Coordinates;
using Xunit;

namespace Dravidor.Tests
{
    public class EditorSelectionTests
    {
        static (Window window, AdvancedEditorPresenter editor, EditorDocument doc) Show(string text)
        {
            var doc = new EditorDocument(null, new DocumentOptions(null), false, null, null);
            doc.InsertText(new SourceCoordinates(0, 0), text);
            var editor = new AdvancedEditorPresenter(doc, AdvancedEditorPresenter.AdvancedEditorPresenterFlags.None);
            var window = new Window { Width = 400, Height = 200, Content = editor };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            editor.Focus();
            return (window, editor, doc);
        }

        /// <summary>The middle of the left edge of a character, in the window (the editor fills it).</summary>
        static Point At(AdvancedEditorPresenter editor, int line, int offset)
            => editor.TranslateCoordinatesToPosition(new SourceCoordinates(line, offset)).Value + new Point(0.5, editor.GlyphFactory.LineHeight / 2.0);

        static void Press(Window window, PhysicalKey key, RawInputModifiers modifiers = RawInputModifiers.None) => window.KeyPressQwerty(key, modifiers);

        [AvaloniaFact]
        public void DraggingOverTwoLinesSelectsThatRangeAndTheViewDrawsIt()
        {
            var (window, editor, doc) = Show("alpha\nbeta\ngamma");
            window.MouseDown(At(editor, 0, 1), MouseButton.Left);
            window.MouseMove(At(editor, 1, 3));
            window.MouseUp(At(editor, 1, 3), MouseButton.Left);
            Dispatcher.UIThread.RunJobs();

            Assert.Equal(new SourceRange(new SourceCoordinates(0, 1), new SourceCoordinates(1, 3)), doc.GetController().Selection);
            var marks = editor.GetVisualDescendants().OfType<HighlightRectElement>().Select(h => h.Area).ToArray();
            Assert.Equal(2, marks.Length);
            Assert.Equal(At(editor, 1, 3).X - At(editor, 1, 0).X, marks[1].Width, 1);

            // A plain click clears it.
            window.MouseDown(At(editor, 2, 2), MouseButton.Left);
            window.MouseUp(At(editor, 2, 2), MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
            Assert.False(doc.GetController().Selection.IsValid);
            Assert.Empty(editor.GetVisualDescendants().OfType<HighlightRectElement>());
        }

        [AvaloniaFact]
        public void ShiftWithTheCaretKeysExtendsTheSelection()
        {
            var (window, _, doc) = Show("alpha\nbeta");
            doc.GetController().SetCaretPosition(new SourceCoordinates(0, 1), LineRevealMode.None);
            Press(window, PhysicalKey.ArrowRight, RawInputModifiers.Shift);
            Press(window, PhysicalKey.ArrowRight, RawInputModifiers.Shift);
            Assert.Equal(SourceRange.MakeSingleLine(0, 1, 3), doc.GetController().Selection);

            Press(window, PhysicalKey.ArrowRight);
            Assert.False(doc.GetController().Selection.IsValid);
        }

        [AvaloniaFact]
        public void CopiedSelectionPastesBackAndTypingReplacesTheSelection()
        {
            var (window, _, doc) = Show("one\ntwo");
            Press(window, PhysicalKey.ArrowDown, RawInputModifiers.Shift);
            Press(window, PhysicalKey.C, RawInputModifiers.Control);
            Press(window, PhysicalKey.End, RawInputModifiers.Control);
            Press(window, PhysicalKey.V, RawInputModifiers.Control);
            Assert.Equal("one\ntwoone\n", doc.GetText());

            Press(window, PhysicalKey.ArrowUp, RawInputModifiers.Shift);
            window.KeyTextInput("!");
            Assert.Equal("one\n!", doc.GetText());
        }

        [AvaloniaFact]
        public void DraggingBelowTheLastVisibleLineScrollsAndSelectsOn()
        {
            var (window, editor, doc) = Show(string.Join("\n", Enumerable.Range(1, 200).Select(i => "line " + i)));
            int visible = editor.VisibleLineCount;
            window.MouseDown(At(editor, 0, 0), MouseButton.Left);
            window.MouseMove(new Point(20, 400));
            // The auto-scroll runs on a dispatcher timer, which only the dispatcher's loop drives.
            Dispatcher.UIThread.MainLoop(new System.Threading.CancellationTokenSource(500).Token);
            window.MouseUp(new Point(20, 400), MouseButton.Left);

            Assert.True(editor.FirstVisibleLine > 2);
            var selection = doc.GetController().Selection;
            Assert.Equal(new SourceCoordinates(0, 0), selection.InclusiveStart);
            Assert.True(selection.ExclusiveEnd.Line >= visible);
        }
    }
}
