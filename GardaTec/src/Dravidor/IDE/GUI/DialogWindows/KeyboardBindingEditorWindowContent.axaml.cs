/*
 * Provides dialog content for viewing and reassigning keyboard shortcuts, held in a tree grid.
 * ModelImpl refreshes the shortcuts from configuration, takes a copy of the shortcut tree and
 * wraps every element in a SimpleBindingNode. Selecting a node loads its two shortcuts into the
 * primary and secondary editing models. Focusing an editor box turns on its edit mode, and a
 * tunnelling key handler sends the pressed combination to whichever editor is editing. Edits are
 * written into the copied tree when the selection changes or on OK, and only OK stores the copy
 * back through ApplicationServices.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Dravidor.Core;
using Dravidor.Core.Text;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Controls.Text;
using Dravidor.GUI.Portable.Dialogs;
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.GUI.Portable.Controls.Specialized;
using Dravidor.GUI.Portable.Controls.Trees;
using System.Linq;

namespace Dravidor.IDE.GUI.DialogWindows
{
    public class KeyboardBindingEditorWindowContent : UserControl

    {
        readonly KbBindingCoreService _Service;

        private KeyboardBindingEditorWindowContent(KbBindingCoreService service, ModelImpl m)
        {
            Model = m;
            _Service = service;
            InitializeComponent();
            // Tunnel routing lets this handler see key presses before child controls such as the
            // editor boxes act on them; already-handled events are skipped.
            AddHandler(KeyDownEvent, KeyboardBindingEditorWindowContent_PreviewKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
        }

        /// <summary>
        /// The key is marked handled only when an editor captured it, so other keys keep their
        /// usual effect in the dialog.
        /// </summary>
        void KeyboardBindingEditorWindowContent_PreviewKeyDown(object sender, KeyEventArgs e) => e.Handled = Model.PreviewShortcut(e.AsKeyShortcut());

        public ModelImpl Model { get; }


        /// <summary>
        /// Focus handlers switch edit mode on and off; UpdateEditState ignores them unless a
        /// binding file is selected.
        /// </summary>
        void PrimaryBinding_GotFocus(object sender, RoutedEventArgs e)
        {
            Model.UpdateEditState(Model.PrimaryBinding, true);
        }

        void PrimaryBinding_LostFocus(object sender, RoutedEventArgs e)
        {
            Model.UpdateEditState(Model.PrimaryBinding, false);
        }

        void SecondaryBinding_GotFocus(object sender, RoutedEventArgs e)
        {
            Model.UpdateEditState(Model.SecondaryBinding, true);
        }

        void SecondaryBinding_LostFocus(object sender, RoutedEventArgs e)
        {
            Model.UpdateEditState(Model.SecondaryBinding, false);
        }

        /// <summary>
        /// Reset stores the default shortcut as a captured value, so the next commit writes an
        /// empty binding into the node.
        /// </summary>
        void ResetPrimaryBinding_Click(object sender, RoutedEventArgs e)
        {
            Model.ResetBindingValue(Model.PrimaryBinding);
        }

        void ResetSecondaryBinding_Click(object sender, RoutedEventArgs e)
        {
            Model.ResetBindingValue(Model.SecondaryBinding);
        }

        public class ModelImpl : NotifyPropertyChangedImpl, IBottomButtoBarModel<bool>
        {
            readonly MainWindowCore _Root;

            /// <summary>
            /// Configuration is reloaded before the copy is taken so the editor starts from current
            /// settings; only top-level children are added here because SimpleBindingNode recurses
            /// into folders itself.
            /// </summary>
            public ModelImpl(MainWindowCore root)
            {
                _Root = root;
                _Root.ApplicationServices.UpdateKeyboardShortcutsFromConfiguration();
                _BindingTree = _Root.ApplicationServices.GetKeyboardShortcutTreeCopy();
                foreach (var i in _BindingTree.DirectChildren)
                    Tree.Add(new SimpleBindingNode(i));
            }

            SimpleBindingNode _SelectedNode;
            IVirtualFolder _BindingTree;

            public SimpleBindingNode SelectedNode
            {
                get => _SelectedNode;
                // Pending edits are committed to the old node before the field changes; otherwise
                // they would be lost. A null selection loads default shortcuts into both editors.
                set
                {
                    CommitEditedNode();
                    _SelectedNode = value;
                    OnPropertyChanged();
                    PrimaryBinding.IsEditing = SecondaryBinding.IsEditing = false;
                    PrimaryBinding.Shortcut = value?.PrimaryShortcut ?? default;
                    SecondaryBinding.Shortcut = value?.SecondaryShortcut ?? default;
                }
            }

            /// <summary>
            /// Only editors with HasStoredShortcut set, meaning a key was captured or a reset made,
            /// overwrite the node; each write also rewrites the node's file text.
            /// </summary>
            void CommitEditedNode()
            {
                if (SelectedNode != null)
                {
                    if (PrimaryBinding.HasStoredShortcut)
                        SelectedNode.PrimaryShortcut = PrimaryBinding.Shortcut;
                    if (SecondaryBinding.HasStoredShortcut)
                        SelectedNode.SecondaryShortcut = SecondaryBinding.Shortcut;
                }
            }

            public HyperTreeGridNodeCollection<SimpleBindingNode> Tree { get; } = new HyperTreeGridNodeCollection<SimpleBindingNode>(true);

            public BindingEditingModel PrimaryBinding { get; } = new BindingEditingModel();
            public BindingEditingModel SecondaryBinding { get; } = new BindingEditingModel();

            /// <summary>
            /// Any button other than OK returns false without storing, so changes stay only in the
            /// copy. The commit here catches edits to the still-selected node, which otherwise
            /// commit only on a selection change.
            /// </summary>
            public bool CompleteOrThrow(BottomButtonModel confirmation)
            {
                if (confirmation.ButtonType != CommonBarButton.OK)
                    return false;
                CommitEditedNode();
                _Root.ApplicationServices.StoreKeyboardShortcutTreeCopy(_BindingTree);
                return true;
            }

            public UserControl ConfigureWindowAndCreateControl(KbBindingCoreService service, ModalContentWindow w, BottomButtonBar buttonBar)
            {
                return new KeyboardBindingEditorWindowContent(service,this);
            }

            /// <summary>
            /// Folders become branches whose children are wrapped recursively; binary files hold
            /// the shortcut text as primary and secondary parts separated by '|', and a file with
            /// no text is parsed as an empty string.
            /// </summary>
            public class SimpleBindingNode : HyperTreeGridNode<SimpleBindingNode>
            {
                public readonly IVirtualPathElement InnerNode;
                public SimpleBindingNode(IVirtualPathElement node)
                    : base(node.NameOnly)
                {
                    InnerNode = node;
                    if (node is VirtualFolder f)
                    {
                        foreach (var c in f.DirectChildren)
                            Children.Add(new SimpleBindingNode(c));
                    }

                    if (InnerNode is VirtualBinaryFile bin)
                    {
                        // For example, text "A|B" gives part 0 "A" and part 1 "B"; text with no
                        // '|' has only part 0, and TryGet(1) is asked for the missing second part.
                        var parts = (bin.TryGetTextContents() ?? "").Split('|');
                        _PrimaryShortcut = KeyboardShortcutInfo.FromString(parts.TryGet(0));
                        _SecondaryShortcut = KeyboardShortcutInfo.FromString(parts.TryGet(1));
                    }
                }

                KeyboardShortcutInfo _PrimaryShortcut;

                public KeyboardShortcutInfo PrimaryShortcut
                {
                    get => _PrimaryShortcut;
                    set
                    {
                        _PrimaryShortcut = value;
                        OnPropertyChanged();
                        OnPropertyChanged(nameof(PrimaryShortcutText));
                        // Each assignment pushes the new text back into the wrapped file at once,
                        // so the tree copy always matches what is shown.
                        UpdateUnderlyingNode();
                    }
                }

                public string PrimaryShortcutText => PrimaryShortcut.GetUserVisibleShortcutText();
                KeyboardShortcutInfo _SecondaryShortcut;

                public KeyboardShortcutInfo SecondaryShortcut
                {
                    get => _SecondaryShortcut;
                    set
                    {
                        _SecondaryShortcut = value;
                        OnPropertyChanged();
                        OnPropertyChanged(nameof(SecondaryShortcutText));
                        UpdateUnderlyingNode();
                    }
                }

                void UpdateUnderlyingNode()
                {
                    if (InnerNode is VirtualBinaryFile bin)
                    {
                        // Null display texts are dropped before joining, so a node with only a
                        // primary shortcut gets just that text with no separator.
                        var str = string.Join(" | ", new[] { PrimaryShortcut, SecondaryShortcut }.Select(i => i.GetUserVisibleShortcutText()).WhereNotNullArray());
                        // When neither shortcut has text, the default shortcut's string is written
                        // instead of leaving the file empty.
                        if (str == "")
                            str = new KeyboardShortcutInfo().ToString();
                        bin.SetTextContents(str);
                    }
                }

                public string SecondaryShortcutText => SecondaryShortcut.GetUserVisibleShortcutText();
            }

            /// <summary>
            /// Holds the state of one editor box; HasStoredShortcut becomes true only after a key
            /// is captured or a reset is made, and entering edit mode clears it.
            /// </summary>
            public class BindingEditingModel : NotifyPropertyChangedImpl
            {
                bool _IsEditing;

                /// <summary>
                /// While editing with nothing captured the box shows a prompt; once a key arrives
                /// it shows that shortcut's text.
                /// </summary>
                public string DisplayedText => IsEditing && !HasStoredShortcut ? "(press a key combination...)" : Shortcut.GetUserVisibleShortcutText();

                public bool HasStoredShortcut { get; private set; }

                public bool IsEditing
                {
                    get => _IsEditing;
                    set
                    {
                        _IsEditing = value;
                        // Leaving edit mode keeps the flag, so a captured shortcut still counts at
                        // the next commit.
                        if (value)
                            HasStoredShortcut = false;
                        OnPropertyChanged();
                        OnPropertyChanged(nameof(DisplayedText));
                    }
                }

                KeyboardShortcutInfo _Shortcut;

                public KeyboardShortcutInfo Shortcut
                {
                    get => _Shortcut;
                    set
                    {
                        _Shortcut = value;
                        OnPropertyChanged();
                        OnPropertyChanged(nameof(DisplayedText));
                    }
                }

                internal void StoreShortcut(KeyboardShortcutInfo sh)
                {
                    // The flag is set before Shortcut because the Shortcut setter raises the
                    // DisplayedText change, which must already see the stored state or the prompt
                    // would stay.
                    HasStoredShortcut = true;
                    Shortcut = sh;
                }
            }

            /// <summary>
            /// The primary editor wins if both are editing; true tells the key handler to swallow
            /// the key.
            /// </summary>
            public bool PreviewShortcut(KeyboardShortcutInfo sh)
            {
                BindingEditingModel target = null;
                if (PrimaryBinding.IsEditing)
                    target = PrimaryBinding;
                else if (SecondaryBinding.IsEditing)
                    target = SecondaryBinding;
                if (target != null)
                {
                    target.StoreShortcut(sh);
                    return true;
                }

                return false;
            }

            internal void ResetBindingValue(BindingEditingModel model)
                    => model.StoreShortcut(default);

            /// <summary>
            /// Edit mode is allowed only when the selected node wraps a binding file, so a folder
            /// or an empty selection never captures keys.
            /// </summary>
            public void UpdateEditState(BindingEditingModel b, bool isEditing)
            {
                if (SelectedNode?.InnerNode is VirtualBinaryFile)
                    b.IsEditing = isEditing;
            }
        }

#pragma warning disable XAML1001 // Missing x:DataType attribute
        /// <summary>
        /// Loads the XAML markup paired with this class and builds its controls.
        /// </summary>
        void InitializeComponent() => Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
#pragma warning restore XAML1001 // Missing x:DataType attribute
    }
}
