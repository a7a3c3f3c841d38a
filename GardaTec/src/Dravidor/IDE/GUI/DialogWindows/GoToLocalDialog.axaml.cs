/*
 * A modal "go to" picker lets the user jump to a symbol or a line number. A model fills a
 * filterable tree from a semantic outline, and completion turns the selected item into source
 * coordinates. Typing into InputText does one of two things: a line number adds a synthetic line
 * item at the top of the tree, while any other text filters the tree.
 * ConfigureWindowAndCreateControl stores the window and builds the view around the same model, and
 * TryComplete does nothing until it has run. CompleteOrThrow returns SourceCoordinates.Invalid for
 * any button other than OK, or when nothing is selected.
 */
namespace Dravidor.IDE.GUI.DialogWindows;

using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Parsing.SemanticOutline;
using DravidorDevTools.Tools;
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Controls.Trees;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.Core.Text;
using System.Linq;

public partial class GoToLocalDialog : UserControl
{
    private readonly DravidorDesktopIDE _Service;
    private GoToLocalDialog(DravidorDesktopIDE service, ModelImpl model)
    {
        Model = model; _Service = service;
        InitializeComponent();
        // Registered as a preview handler so Up/Down reach TextBox_PreviewKeyDown before the text
        // box handles them itself.
        txtInput.AddPreviewKeyDownHandler(TextBox_PreviewKeyDown);
    }

    public ModelImpl Model { get; }

    void ListBox_MouseDoubleClick(object sender, TappedEventArgs e)
    {
        try
        {
            Model.TryComplete();
        }
        catch (Exception ex)
        {
            DravidorDesktopIDE.ReportException(this, ex);
        }
    }

    void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        try
        {
            //Intercept arrow up/down in the text box and redirect to the tree control
            if (e.Key == Key.Down)
            {
                Model.Tree.NavigateBySingleNode(1);
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                Model.Tree.NavigateBySingleNode(-1);
                e.Handled = true;
            }
        }
        catch (Exception ex)
        {
            DravidorDesktopIDE.ReportException(this, ex);
        }
    }

    public class ModelImpl : NotifyPropertyChangedImpl, IGoToLocalDialogModel
    {
        private readonly CodeDocument _Document;
        private readonly SemanticOutline _Outline;
        private string _InputText;
        private SymbolWrapper _LineItem;
        private ModalContentWindow _Window;
        
        public TreeListModel<SymbolWrapper> Tree { get; } = new(true);

        public ModelImpl(CodeDocument document, SemanticOutline outline)
        {
            _Document = document;
            _Outline = outline;

            using (Tree.LockForBulkModifications())
            {
                try
                {
                    // A null outline yields an empty sequence, and the empty catch swallows any
                    // failure while enumerating, keeping whatever items were already added.
                    foreach (var item in outline?.GetHashTable() ?? [])
                        Tree.Children.Add(new SymbolWrapper(item));
                }
                catch {}
            }
        }
        
        public SourceCoordinates CompleteOrThrow(ExtendedButtonDescriptor button)
        {
            if (button.Button == CommonBarButton.OK)
                return Tree.GetSelectedItem()?.Coordinates ?? SourceCoordinates.Invalid;

            return SourceCoordinates.Invalid;
        }

        public string InputText
        {
            get => _InputText;
            set
            {
                _InputText = value;
                OnPropertyChanged();

                SymbolWrapper newLineItem = null;
                using (Tree.LockForBulkModifications())
                {
                    // For example, "12" looks up line index 11. If that line has text, newLineItem
                    // becomes an item labelled "[12] ...". Non-numeric input, or a line whose Text
                    // is null, leaves newLineItem null.
                    if (int.TryParse(_InputText, out int lineNumber))
                    {
                        //User can type a line number to navigate
                        var line = _Document.GetLineByIndex(lineNumber - 1);

                        if (line.Text != null)
                            newLineItem = new SymbolWrapper(lineNumber, line.Text);
                    }

                    // The previous line item is removed on every change, so the tree holds at most
                    // one synthetic line item.
                    if (_LineItem != null)
                        Tree.Children.Remove(_LineItem);

                    _LineItem = newLineItem;

                    // Inserted at index 0 so the line item sits above all outline symbols.
                    if (_LineItem != null)
                        Tree.Children.Insert(0, _LineItem);

                    //SelectedItem could be reset. Restore it.
                    if (_LineItem != null)
                    {
                        Tree.ScrollToItem(_LineItem);
                        // The filter is cleared while a line number is typed, so the digits do not
                        // hide the outline symbols.
                        Tree.GetFilter().SetFilterText(null);
                    }
                    else
                    {
                        Tree.GetFilter().SetFilterText(_InputText);
                        // Scrolls to the first expanded node whose name contains the text. If none
                        // match, FirstOrDefault passes null.
                        Tree.ScrollToItem(Tree.GetExpandedNodes().FirstOrDefault(i => i.MatchesFilterDirectly(_InputText)));
                    }
                }
            }
        }

        public UserControl ConfigureWindowAndCreateControl(DravidorDesktopIDE service, ModalContentWindow window, BottomButtonBar bar)
        {
            _Window = window;
            return new GoToLocalDialog(service, this);
        }
        
        public void TryComplete()
        {
            _Window?.RequestClose(new ExtendedButtonDescriptor(CommonBarButton.OK));
        }

        public class SymbolWrapper : TreeListItemBase<SymbolWrapper>, IGoToLocalItemWrapper
        {
            SourceCoordinates _LineCoordinates;
            PresentableSemanticOutlineNode _WrappedNode;

            public object Icon { get; }
            public override string ToString() => Name;
            /// <summary>
            /// Outline nodes compute their location on each access, while line items return the
            /// coordinates fixed in the constructor.
            /// </summary>
            public SourceCoordinates Coordinates => _WrappedNode?.ComputeLocation() ?? _LineCoordinates;

            public SymbolWrapper(int line, string content) : base($"[{line}] {content.Trim()}")
            {
                Icon = GeneralizedSymbolType.Namespace;
                _LineCoordinates = new SourceCoordinates(line - 1, content.TrimEnd().Length);
            }

            public SymbolWrapper(PresentableSemanticOutlineNode item) : base(item.Name)
            {
                Icon = item.Icon;
                _WrappedNode = item;
            }

            public override bool HasChildren => _WrappedNode?.HasChildren ?? false;

            protected override void LoadInitialChildren(TreeListChildrenAccessor<SymbolWrapper> children)
            {
                // A null child is skipped rather than wrapped.
                foreach (var child in (_WrappedNode?.ChildrenIfCanRecurse).EnsureNotNull())
                {
                    if (child != null)
                        children.Add(new SymbolWrapper(child));
                }
            }

            public override ColoredTextBlockCollection HighlightBlocks => base.HighlightBlocks;

            public bool MatchesFilterDirectly(string value)
            {
                // Case-insensitive substring match. A null Name never matches.
                return Name != null && Name.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            public override AppliedTreeTextFilter ApplyTextFilter(string value)
            {
                // Line items pass null to the base filter instead of the typed text, so their
                // label is not tested against the input.
                if (_WrappedNode == null)
                    return base.ApplyTextFilter(null);

                return base.ApplyTextFilter(value);
            }
        }
    }
}
