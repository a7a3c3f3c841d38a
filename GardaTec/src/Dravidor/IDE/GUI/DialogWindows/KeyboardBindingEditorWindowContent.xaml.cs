/*
 * Lets the user edit keyboard shortcuts, with a primary and a secondary shortcut for each setting
 * entry. ModelImpl reloads the bindings, builds a settings tree and mirrors its folders and
 * entries as SimpleBindingNode items. Selecting a node copies its two shortcuts into two
 * BindingEditingModel slots. While a slot has focus and the node is a setting entry, a tunnelling
 * key-down handler turns each key press into a shortcut and stores it in that slot. Changing the
 * selection or pressing OK writes the stored shortcuts back into the node, which rewrites the
 * entry's Bindings string. OK then applies the whole tree to the layouts; any other button returns
 * false without applying it.
 */
using Dravidor.GUI.Portable.Dialogs;
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Dravidor.Core;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Basic;

namespace Dravidor.IDE.GUI.DialogWindows
{
	/// <summary>
	/// Interaction logic for KeyboardBindingEditorWindowContent.xaml
	/// </summary>
	public partial class KeyboardBindingEditorWindowContent : UserControl
	{
		private KeyboardBindingEditorWindowContent(ErrorReporter2 service, ModelImpl model)
		{
			Model = model;
            _Service = service;
            InitializeComponent();
            // Tunnel routing lets the dialog capture a key combination before the focused control
            // acts on it.
            AddHandler(KeyDownEvent, KeyboardBindingEditorWindowContent_PreviewKeyDown, RoutingStrategies.Tunnel);
        }

        /// <summary>
        /// Every key press is turned into a shortcut. The event is marked handled only when a slot
        /// is capturing, so other keys keep their normal behaviour.
        /// </summary>
        void KeyboardBindingEditorWindowContent_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var sc = KeyRoutingInfo.KeyInfo.FromEvent(e).ToShortcut();
            e.Handled = Model.PreviewShortcut(sc);
        }

        public ModelImpl Model { get; }
        readonly ErrorReporter2 _Service;

        /// <summary>
        /// Focusing a binding box starts capturing into that slot, and losing focus stops it;
        /// UpdateEditState ignores this for folder nodes.
        /// </summary>
        private void PrimaryBinding_GotFocus(object sender, RoutedEventArgs e)
        {
            Model.UpdateEditState(Model.PrimaryBinding, true);
        }

        private void PrimaryBinding_LostFocus(object sender, RoutedEventArgs e)
        {
            Model.UpdateEditState(Model.PrimaryBinding, false);
        }

        private void SecondaryBinding_GotFocus(object sender, RoutedEventArgs e)
        {
            Model.UpdateEditState(Model.SecondaryBinding, true);
        }

        private void SecondaryBinding_LostFocus(object sender, RoutedEventArgs e)
        {
            Model.UpdateEditState(Model.SecondaryBinding, false);
        }

        /// <summary>
        /// Storing the default value marks the slot as stored, so the next commit clears that
        /// shortcut on the node.
        /// </summary>
        private void ResetPrimaryBinding_Click(object sender, RoutedEventArgs e)
        {
            Model.ResetBindingValue(Model.PrimaryBinding);
        }

        private void ResetSecondaryBinding_Click(object sender, RoutedEventArgs e)
        {
            Model.ResetBindingValue(Model.SecondaryBinding);
        }

        public partial class ModelImpl : NotifyPropertyChangedImpl, IDialogModel<bool>
        {
            readonly MainController _Root;
            readonly SettingsTree _BindingTree;
            SimpleBindingNode _SelectedNode;

            public ObservableTree<SimpleBindingNode> Tree { get; }
            public BindingEditingModel PrimaryBinding { get; }
            public BindingEditingModel SecondaryBinding { get; }

            /// <summary>
            /// Only slots with HasStoredShortcut are written. A slot that was focused but received
            /// no key therefore leaves the node's shortcut unchanged.
            /// </summary>
            private void CommitEditedNode()
            {
                if (SelectedNode != null)
                {
                    if (PrimaryBinding.HasStoredShortcut)
                        SelectedNode.PrimaryShortcut = PrimaryBinding.Shortcut;
                    if (SecondaryBinding.HasStoredShortcut)
                        SelectedNode.SecondaryShortcut = SecondaryBinding.Shortcut;
                }
            }
            public SimpleBindingNode SelectedNode
            {
                get
                {
                    return _SelectedNode;
                }
                set
                {
                    // The commit must run before _SelectedNode changes, so pending edits go to the
                    // node that was selected while they were made.
                    CommitEditedNode();
                    _SelectedNode = value;
                    OnPropertyChanged(nameof(SelectedNode));
                    // Capturing is switched off before the new node's values are loaded, so
                    // loading does not show the capture prompt. A null selection loads default
                    // values into both slots.
                    PrimaryBinding.IsEditing = SecondaryBinding.IsEditing = false;
                    PrimaryBinding.Shortcut = value?.PrimaryShortcut ?? default(ICommandArgs);
                    SecondaryBinding.Shortcut = value?.SecondaryShortcut ?? default(ICommandArgs);
                }
            }

            public ModelImpl(MainController root)
            {
                Tree = new ObservableTree<SimpleBindingNode>(true);
                PrimaryBinding = new BindingEditingModel();
                SecondaryBinding = new BindingEditingModel();
                _Root = root;
                // The bindings are reloaded before the settings tree is created from core. Only
                // VirtualPathElement children of the root become top-level nodes.
                _Root.core.ReloadBindings();
                _BindingTree = _Root.core.CreateSettingsTree();
                foreach (var c in _BindingTree.GetRoot().DirectChildren.OfType<VirtualPathElement>())
                    Tree.Nodes.Add(new SimpleBindingNode(c));
            }

            /// <summary>
            /// Any button other than OK returns false without committing or calling ApplyLayout.
            /// </summary>
            public bool CompleteOrThrow(DialogCloseArgs args)
            {
                if (args.Button != CommonBarButton.OK)
                    return false;
                // Pending slot edits are committed first, so they are included in the tree that
                // gets applied.
                CommitEditedNode();
                _Root.core.Layouts.ApplyLayout(_BindingTree);
                return true;
            }

            public UserControl ConfigureWindowAndCreateControl(ErrorReporter2 serviceProvider, ModalContentWindow wnd, BottomButtonBar buttonBar)
            {
                return new KeyboardBindingEditorWindowContent(serviceProvider, this);
            }

            public partial class SimpleBindingNode : TreeNodeBase<SimpleBindingNode> 
            {
                public readonly IVirtualPathElement InnerNode;
                ICommandArgs _PrimaryShortcut, _SecondaryShortcut;

                /// <summary>
                /// Folders recursively get child nodes for their VirtualPathElement children. For a
                /// setting entry, the value is split on '|': "A|B" gives primary "A" and secondary
                /// "B". A null value is treated as "", which splits into one empty part.
                /// </summary>
                public SimpleBindingNode(IVirtualPathElement node): base(node.NameOnly)
                {
                    InnerNode = node;
                    if (node is VirtualFolder f)
                        foreach (var c in f.DirectChildren.OfType<VirtualPathElement>())
                            GetChildren().Add(new SimpleBindingNode(c));

                    if (InnerNode is SettingsTree.SettingEntry n)
                    {
                        var items = (n.GetValue() ?? "").Split('|');
                        _PrimaryShortcut = ICommandArgs.Parse(items.TryGet(0));
                        _SecondaryShortcut = ICommandArgs.Parse(items.TryGet(1));
                    }
                }

                /// <summary>
                /// The setter raises change notifications for both the shortcut and its display
                /// text, then rewrites the underlying entry at once.
                /// </summary>
                public ICommandArgs PrimaryShortcut
                {
                    get
                    {
                        return _PrimaryShortcut;
                    }
                    set
                    {
                        _PrimaryShortcut = value;
                        OnPropertyChanged(nameof(PrimaryShortcut));
                        OnPropertyChanged(nameof(PrimaryShortcutText));
                        UpdateUnderlyingNode();
                    }
                }

                public string PrimaryShortcutText => PrimaryShortcut.ToNullableString();

                public ICommandArgs SecondaryShortcut
                {
                    get
                    {
                        return _SecondaryShortcut;
                    }
                    set
                    {
                        _SecondaryShortcut = value;
                        OnPropertyChanged(nameof(SecondaryShortcut));
                        OnPropertyChanged(nameof(SecondaryShortcutText));
                        UpdateUnderlyingNode();
                    }
                }

                private void UpdateUnderlyingNode()
                {
                    if (InnerNode is SettingsTree.SettingEntry n)
                    {
                        // Non-null shortcut texts are joined with " | ". Example: primary "A" and
                        // secondary "B" give "A | B"; primary "A" with no secondary gives "A". If
                        // neither is set, the string form of the default value is written instead
                        // of an empty string.
                        string newBindings = string.Join(" | ", new[] { PrimaryShortcut, SecondaryShortcut }.Select(x => x.ToNullableString()).WhereNotNullArray());
                        if (newBindings == "")
                            newBindings = default(ICommandArgs).ToString();
                        n.Bindings = newBindings;
                    }
                }


                public string SecondaryShortcutText => SecondaryShortcut.ToNullableString();
            }

            public partial class BindingEditingModel : NotifyPropertyChangedImpl
            {
                bool _IsEditing;
                ICommandArgs _Shortcut;

                /// <summary>
                /// While capturing with nothing pressed yet, a prompt is shown; otherwise the
                /// shortcut's text is shown.
                /// </summary>
                public string DisplayedText => IsEditing && !HasStoredShortcut ? "(press a key combination...)" : Shortcut.ToNullableString();
                public bool HasStoredShortcut { get; private set; }
                /// <summary>
                /// Setting IsEditing to true clears HasStoredShortcut, so each focus starts a fresh
                /// capture. Setting it to false leaves the flag as it is.
                /// </summary>
                public bool IsEditing
                {
                    get
                    {
                        return _IsEditing;
                    }
                    set
                    {
                        _IsEditing = value;
                        if (value)
                            HasStoredShortcut = false;
                        OnPropertyChanged(nameof(IsEditing));
                        OnPropertyChanged(nameof(DisplayedText));
                    }
                }
                public ICommandArgs Shortcut
                {
                    get
                    {
                        return _Shortcut;
                    }
                    set
                    {
                        _Shortcut = value;
                        OnPropertyChanged(nameof(Shortcut));
                        OnPropertyChanged(nameof(DisplayedText));
                    }
                }

                /// <summary>
                /// The flag is set before Shortcut, because the Shortcut setter raises the
                /// DisplayedText change and the new text must already see the flag as true.
                /// </summary>
                internal void StoreShortcut(ICommandArgs shortcut)
                {
                    HasStoredShortcut = true;
                    Shortcut = shortcut;
                }
            }

            /// <summary>
            /// Only setting entries can be captured into; for folders or no selection the request
            /// is ignored.
            /// </summary>
            public void UpdateEditState(BindingEditingModel model,  bool isEditing)
            {
                if (SelectedNode?.InnerNode is SettingsTree.SettingEntry)
                    model.IsEditing = isEditing;
            }

            /// <summary>
            /// If both slots were capturing, the primary slot would win. The return value tells the
            /// key handler whether to mark the key handled.
            /// </summary>
            public bool PreviewShortcut(ICommandArgs value)
            {
                BindingEditingModel target = null;
                if (PrimaryBinding.IsEditing)
                    target = PrimaryBinding;
                else if (SecondaryBinding.IsEditing)
                    target = SecondaryBinding;
                
                if(target != null)
                {
                    target.StoreShortcut(value);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Works even when the slot is not capturing. The cleared value reaches the node at the
            /// next commit.
            /// </summary>
            internal void ResetBindingValue(BindingEditingModel target)
            {
                target.StoreShortcut(default);
            }
        }
    }
}
