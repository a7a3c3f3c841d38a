/*
 * A "go to" dialog for one document that either jumps to a typed line number or picks a symbol
 * from the document's semantic outline. ModelImpl wraps each outline node in a SymbolWrapper,
 * shows them in an ObservableTree and filters that tree with a shared TreeTextFilter. Setting
 * InputText either puts a line item at the top of the tree, or uses the text as a filter and
 * highlights the first matching top-level node. Up/Down in the text box move the highlight, and a
 * double-click closes the window with OK. CompleteOrThrow then returns the highlighted item's
 * coordinates. TryComplete closes nothing until ConfigureWindowAndCreateControl has stored the
 * window.
 */
using Dravidor.GUI.Portable.Dialogs;
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using DravidorDevTools.Editor.Coordinates;
using Dravidor.Core.Tools;
using Dravidor.Core.Text;
using DravidorDevTools.Tools;
using DravidorDevTools.Parsing.SemanticOutline;
using Dravidor.GUI.Portable.Controls.Basic;

namespace Dravidor.IDE.GUI.DialogWindows
{
	/// <summary>
	/// Interaction logic for GoToLocalDialog.xaml
	/// </summary>
	public partial class GoToLocalDialog : UserControl
	{
		ErrorReporter2 _Service;

        /// <summary>
        /// Closing goes through the model so it takes the same path as the OK button; an exception
        /// is reported through AppHost and does not escape the event handler.
        /// </summary>
        void ListBox_MouseDoubleClick(object sender, TappedEventArgs e)
        {
            try
            {
                Model.TryComplete();
            }
            catch (Exception ex)
            {
                AppHost.ReportException(this, ex);
            }
        }

        /// <summary>
        /// Only Up and Down are intercepted. Marking them handled stops the text box from acting on
        /// them, so the arrows move the tree highlight instead of the caret.
        /// </summary>
        void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Down)
                {
                    Model.Tree.HighlightByOffset(1);
                    e.Handled = true;
                }
                else if(e.Key == Key.Up)
                {
                    Model.Tree.HighlightByOffset(-1);
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                AppHost.ReportException(this, ex);
            }
        }

        public ModelImpl Model { get; }
		private GoToLocalDialog(ErrorReporter2 sp, ModelImpl model)
		{
			Model = model;
            _Service = sp;
            InitializeComponent();
            // Tunnel routing lets the handler see the key before the TextBox processes it.
            txtInput.AddHandler(InputElement.KeyDownEvent, TextBox_PreviewKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);

        }

        public partial class ModelImpl : NotifyPropertyChangedImpl, IDialogModel<SourceCoordinates>
        {
            DocumentModel _Document;
            SemanticOutline2 _Outline;
            ModalContentWindow _Window;
            string _InputText;
            /// <summary>The item for the line number typed in, at the top of the list; null when none was typed.</summary>
            SymbolWrapper _LineItem;
            /// <summary>
            /// Shared with Tree through AddFilter, so assigning _Filter.Filter changes which nodes
            /// the tree shows.
            /// </summary>
            readonly TreeTextFilter<SymbolWrapper> _Filter = new TreeTextFilter<SymbolWrapper>();

            public ObservableTree<SymbolWrapper> Tree { get; }

           
            public ModelImpl(DocumentModel document, SemanticOutline2 localOutline)
            {
                Tree = new ObservableTree<SymbolWrapper>(true);
                Tree.AddFilter(_Filter);
                _Document = document;
                _Outline = localOutline;
                // Node additions are batched inside DeferUpdates. A null outline gives an empty
                // list, and an exception while enumerating is swallowed, so the dialog still opens
                // with the nodes added so far.
                using (Tree.DeferUpdates(false))
                {
                    try
                    {
                        foreach (var item in localOutline?.Nodes ??Array.Empty<PresentableSemanticOutlineNode>())
                        {
                            Tree.Nodes.Add(new SymbolWrapper(item));
                        }

                    }
                    catch
                    { }
                }
            }



            /// <summary>
            /// Only the OK button yields coordinates. OK with nothing highlighted, and every other
            /// button, yields SourceCoordinates.Invalid.
            /// </summary>
            public SourceCoordinates CompleteOrThrow(DialogCloseArgs args)
            {
                if (args.Button == CommonBarButton.OK)
                    return Tree.GetHighlighted()?.Coordinates ?? SourceCoordinates.Invalid;
                else
                    return SourceCoordinates.Invalid;
            }

            public string InputText
            {
                get
                {
                    return _InputText;
                }
                // Example: typing "42" parses as a line number; if line index 41 has text, an item
                // "[42] …" replaces any earlier line item at index 0, is highlighted, and the
                // filter is cleared. Typing "foo" removes any line item, filters by "foo" and
                // highlights the first top-level node whose name contains it, ignoring case.
                set
                {
                    _InputText = value;
                    OnPropertyChanged(nameof(InputText));
                    SymbolWrapper newLineItem = null;
                    using (Tree.DeferUpdates(false))
                    {
                        if (int.TryParse(value, out var lineNum))
                        {
                            // The typed number is 1-based and GetLine takes a 0-based index, hence
                            // the subtraction.
                            var line = _Document.GetLine(lineNum - 1);
                            if (line.Text != null)
                                newLineItem = new SymbolWrapper(lineNum, line.Text);
                        }

                        // The previous line item is always removed first, so the tree never holds
                        // more than one.
                        if (_LineItem != null)
                            Tree.Nodes.Remove(_LineItem);

                        _LineItem = newLineItem;
                        if (_LineItem != null)
                            Tree.Nodes.Insert(0, _LineItem);

                        if (_LineItem != null)
                        {
                            Tree.Highlight(_LineItem);
                            _Filter.Filter = null;
                        }
                        else
                        {
                            _Filter.Filter = value;
                            // Only top-level nodes are searched for the highlight; children that
                            // match are not highlighted.
                            Tree.Highlight(Tree.Nodes.FirstOrDefault(a => a.MatchesFilterDirectly(value)));
                        }
                    }
                }
            }

            

            public UserControl ConfigureWindowAndCreateControl(ErrorReporter2 serviceProvider, ModalContentWindow wnd, BottomButtonBar buttonBar)
            {
                _Window = wnd;
                return new GoToLocalDialog(serviceProvider, this);
            }

            /// <summary>
            /// Does nothing if no window has been stored yet. Otherwise it closes with OK, so
            /// CompleteOrThrow returns the highlighted coordinates.
            /// </summary>
            public void TryComplete()
            {
                _Window?.RequestClose(new DialogCloseArgs(CommonBarButton.OK, null, 0));
            }

            public partial class SymbolWrapper : TreeNodeBase<SymbolWrapper>, IGoToLocalItemWrapper
            {
                /// <summary>
                /// There are two kinds of item: a wrapper around an outline node, whose location is
                /// computed from the node, and a line item, which keeps fixed coordinates.
                /// </summary>
                SourceCoordinates _LineCoordinates;
                PresentableSemanticOutlineNode _WrappedNode;

                public object Icon { get; }

                public override string ToString()
                {
                    return Name;
                }

                public SourceCoordinates Coordinates
                {
                    get
                    {
                        // An outline node computes its location each time this is read; a line
                        // item falls back to its stored coordinates.
                        return _WrappedNode?.ComputeLocation() ?? _LineCoordinates;
                    }
                }

                public SymbolWrapper(int line, string text) : base(string.Format("[{0}] {1}", line, text.Trim()))
                {
                    Icon = GeneralizedSymbolType.WarningTask;
                    _LineCoordinates = new SourceCoordinates(line - 1, text.TrimStart().Length);
                }

                public SymbolWrapper(PresentableSemanticOutlineNode node) : base(node.Name)
                {
                    Icon = node.Icon;
                    _WrappedNode = node;
                }

                public override bool HasChildren => _WrappedNode?.HasChildren ?? false;
                /// <summary>
                /// Children are created lazily from ChildrenIfCanRecurse. A null sequence is
                /// treated as empty, and null children are skipped.
                /// </summary>
                protected override void LoadInitialChildren(ChildCollection<SymbolWrapper> wrappers)
                {
                    foreach (var child in (_WrappedNode?.ChildrenIfCanRecurse).EnsureNotNull())
                    {
                        if (child != null)
                        {
                            var n = child;
                            wrappers.Add(new SymbolWrapper(n));
                        }
                    }
                }

                public override ColoredTextBlockCollection HighlightBlocks => base.HighlightBlocks;
                /// <summary>
                /// Case-insensitive substring test on Name. An empty filter matches every named
                /// node, because IndexOf returns 0 for an empty string.
                /// </summary>
                public bool MatchesFilterDirectly(string filterText)
                {
                    return Name != null && Name.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0;
                }

                /// <summary>
                /// A line item has no wrapped node and is filtered as if no text were set. Outline
                /// nodes are filtered by the typed text.
                /// </summary>
                public override FilterResult ApplyTextFilter(string filterText)
                {
                    if (_WrappedNode == null)
                        return base.ApplyTextFilter(null);
                    else
                        return base.ApplyTextFilter(filterText);
                }
            }
        }
    }
}
