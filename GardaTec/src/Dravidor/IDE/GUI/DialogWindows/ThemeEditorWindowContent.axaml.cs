/*
 * Opens a theme as an editable virtual document and shows it in this control. The factory rescans
 * themes, finds the loaded theme whose source path matches, copies it into a fresh project tree
 * and wraps that tree in ThemeEditorModel. The model mirrors the tree's folders and settings as a
 * sorted node tree, typing each setting as color, font, int or bool by trying parsers in turn. It
 * also tracks the unsaved flag, at most one node that is waiting for a link target, and an undo
 * snapshot of the selected node. Save writes node edits back into the project tree, registers it
 * as a custom theme and calls SetTheme with null; the control's buttons reach the model through
 * the UI thread queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using DravidorDevTools.Virtualization;
using Dravidor.Core;
using static Dravidor.Core.SGMarkdownExtensions;
using Avalonia;
using GardaTec;
using System.ComponentModel;
using Dravidor.Core.Settings;
using Avalonia.Data;
using Avalonia.Media;
using Dravidor.GUI.Portable.Theming;
using Dravidor.Core.Extensions;
using Avalonia.VisualTree;

namespace Dravidor.IDE.GUI.DialogWindows
{
    public partial class ThemeEditorWindowContent : UserControl
    {
        public class VirtualDocumentFactory : IVirtualDocumentFactory
        {
            /// <summary>
            /// Identifier reported as FactoryID, tying documents of this kind to this factory.
            /// </summary>
            public const string ID = "com.dravidor.codevroom.theme_editor";
            
            private PortableGUI _GUI;
            public VirtualDocumentFactory(PortableGUI aGUI)
            {
                _GUI = aGUI;

            }

            public string FactoryID => ID;

            public IVirtualDocument OpenDocument(ISynchronizationContext aContext, string path)
            {
                // Rescanning comes before the lookup, so the match is made against the current set
                // of loaded themes; a path that matches no SourcePath throws instead of yielding
                // an empty editor.
                _GUI.VirtualProjectService.RescanThemes();
                var theme = _GUI.ThemeManager.LoadedThemes.FirstOrDefault(t => t.SourcePath == path) ?? throw new Exception("Unknown theme: " + path);
                var tree = _GUI.InteractiveGUI.CreateEmptyTree();
                // The editor edits this copy; changes reach the theme manager only when QuickApply
                // or Save passes the tree to AddCustomTheme.
                theme.WriteToTree(tree);
                return new ThemeEditorModel(_GUI, tree, theme);
            }
        }

        public class ThemeEditorModel : VirtualDocumentBase, IVirtualDocument, IPresentationProvider, IFocusHandler
        {
            public ObservableTreeBase<ThemeNodeBase> Tree { get; } = new ObservableTreeBase<ThemeNodeBase>(true);
            private readonly InteractiveGUIService _GuiService;
            private readonly PortableGUI _GUI;

            private ProjectTree _ThemeTree;
            /// <summary>
            /// Resolves link values against the root of the edited theme tree, so a linked setting
            /// is typed and shown by the value of its target.
            /// </summary>
            private ProjectTree.RootLinkResolver _LinkResolver;

            private Avalonia.Media.SolidColorBrush? _PreviewFill;

            public ThemeEditorModel(PortableGUI aGUI, ProjectTree aTheme, ManagedTheme aManaged)
                : base(aGUI.VirtualProjectService.SystematicNode.MakeVirtualPath("Theme." + aManaged.SourcePath))
            {
                _GuiService = aGUI.InteractiveGUI;
                _GUI = aGUI;
                _ThemeTree = aTheme;
                _LinkResolver = new ProjectTree.RootLinkResolver(_ThemeTree);
                Title = aManaged.SourcePath + " Theme";
                // Top-level entries are sorted by name, ignoring case; elements that MakeNode
                // cannot turn into a node are dropped.
                foreach (var c in _ThemeTree.Root.DirectChildren.OrderBy(p => p.NameOnly, StringComparer.OrdinalIgnoreCase))
                {
                    var node = MakeNode(c);
                    if (node != null)
                        Tree.Roots.Add(node);
                }

                // Runs with the new selection in place. A pending link builder is offered the
                // selected node first, and is cleared if it accepts it as a target. The selected
                // node (held in oldSel despite its name) is then snapshotted into _UndoToLink and
                // UndoText, which Undo restores later.
                Tree.SelectionChanged += (q, r) =>
                {
                    if (_LinkBuildingNode?.EndBuildingLink(Tree.SelectedNode) == true)
                        _LinkBuildingNode = null;
                    var oldSel = Tree.SelectedNode;
                    if (oldSel != null)
                    {
                        _UndoToLink = oldSel.IsLink;
                        UndoText = oldSel.IsLink ? oldSel.LinkTargetText : Tree.SelectedNode.TextValue;
                    }
                };

                // Created last, after Tree has been filled.
                EmbeddedPresenter = new ThemeEditorWindowContent(this);

            }

            /// <summary>
            /// Returns null for anything that is neither a folder nor a setting; every caller skips
            /// null results.
            /// </summary>
            private ThemeNodeBase MakeNode(IVirtualPathElement element)
            {
                switch (element)
                {
                    case VirtualFolder folder:
                        return new ThemeFolderNode(folder, this);
                    case ProjectTree.Setting setting:
                        return MakeSettingNode(setting);
                }

                return null;
            }

            /// <summary>
            /// The first parser that accepts the text decides the node type, so the order matters.
            /// A text that the color and font parsers reject but that reads as 12 becomes an int
            /// node. "True" becomes a bool node because bool.TryParse ignores case. Text that no
            /// parser accepts yields null, and the setting is left out of the tree.
            /// </summary>
            private ThemeNodeBase MakeSettingNode(ProjectTree.Setting setting)
            {
                var valueText = DoGetNodeValue(setting) ?? throw new Exception("Failed to get node value");
                var color = XmlTools.ParseColor(valueText);
                if (color != null)
                    return new ColorSettingNode(setting, this, color.Value);
                var font = PortableFontSpecifier.TryParse(valueText);
                if (font != null)
                    return new FontSettingNode(setting, this, font.Value);
                if (int.TryParse(valueText, out var intValue))
                    return new IntSettingNode(setting, this, intValue);
                if (bool.TryParse(valueText, out var boolValue))
                    return new BoolSettingNode(setting, this, boolValue);
                return null;
            }

            private string DoGetNodeValue(ProjectTree.Setting aSetting)
            {
                // A linked setting stores a path, so its value comes from the resolver; any other
                // setting returns its raw text.
                if (aSetting.RootIsLink)
                    return _LinkResolver.Resolve(aSetting.RootValue);
                return aSetting.RootValue;
            }

            private void MarkUnsaved()
            {
                // The event fires only when the flag goes from false to true, so a run of edits
                // raises it once.
                if (IsUnsaved)
                    return;
                IsUnsaved = true;
                IsUnsavedChanged?.Invoke(this, EventArgs.Empty);
            }

            /// <summary>
            /// Pre-order walk: each node is applied before its children.
            /// </summary>
            private void ApplyRecursively(IReadOnlyList<ThemeNodeBase> children)
            {
                foreach (var c in children)
                {
                    c.Apply();
                    ApplyRecursively(c.Children);
                }
            }

            public Avalonia.Media.SolidColorBrush? PreviewFill
            {
                get { return _PreviewFill; }
                set
                {
                    _PreviewFill = value;
                    NotifyPropertyChanged(nameof(PreviewFill));
                }
            }


            #region IVirtualDocument

            public bool IsUnsaved { get; private set; }

            public event EventHandler<EventArgs> IsUnsavedChanged;
            public string Title { get; }
            public object EmbeddedPresenter { get; }
            #endregion


            public void HandleLinkClick(ThemeNodeBase aNode)
            {
                var target = aNode?.LinkTargetText;
                if (target == null)
                    return;
                // The text filter is cleared before the target is located and selected.
                Tree.TextFilter.Text = null;
                var n = LocateNode(target);
                if (n == null)
                    return;
                if (n is ThemeNodeBase st)
                    Tree.SetSelectedNode(st);
            }

            /// <summary>
            /// Walks the node tree one path segment at a time, matching SettingName exactly. For
            /// example, "Editor/Colors/Back" follows root Editor, then its child Colors, then that
            /// node's child Back. Empty segments are dropped. A missing segment, or a path with no
            /// segments, returns null.
            /// </summary>
            private ThemeNodeBase LocateNode(string aPath)
            {
                var parts = aPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                var current = Tree.Roots;
                ThemeNodeBase found = null;
                foreach (var part in parts)
                {
                    found = current.FirstOrDefault(r => r.SettingName == part);
                    if (found == null)
                        break;
                    current = found.Children;
                }
                return found;
            }

            public void QuickApply()
            {
                // Registers the tree as it stands without calling ApplyRecursively, and leaves
                // IsUnsaved unchanged.
                _GUI.ThemeManager.AddCustomTheme(_ThemeTree);
                _GUI.ThemeManager.SetTheme(null);
            }

            public void Save()
            {
                // Does nothing when there are no unsaved edits.
                if (!IsUnsaved)
                    return;
                // Node edits must reach the project tree before AddCustomTheme registers it.
                ApplyRecursively(Tree.Roots);
                _GUI.ThemeManager.AddCustomTheme(_ThemeTree);
                _GUI.ThemeManager.SetTheme(null);
                IsUnsaved = false;
                IsUnsavedChanged?.Invoke(this, EventArgs.Empty);
            }

            public void OnFocusStateChanged(FocusState aNewState)
            {
            }

            /// <summary>
            /// Implemented by nodes that can become a link to another node.
            /// </summary>
            public interface ILinkBuildingNode
            {
                public bool EndBuildingLink(ThemeNodeBase aSelNode);
            }

            /// <summary>
            /// Base for every tree node. Its defaults are no link, zero link opacity, editable, and
            /// Apply and Undo that do nothing, so folder nodes keep these.
            /// </summary>
            public class ThemeNodeBase : TreeNodeBase<ThemeNodeBase>, INotifyPropertyChanged
            {
                protected ThemeEditorModel _Controller;

                public string SettingName { get; }

                public ThemeNodeBase(string aSettingName, ThemeEditorModel aController)
                    : base(aSettingName)
                {
                    _Controller = aController;
                    SettingName = aSettingName;
                }

                private string _TextValue;
                public virtual double LinkOpacity => 0;
                public new virtual bool IsBuildingLink { get; protected set; }
                /// <summary>
                /// Every assignment raises the change notification and marks the document unsaved.
                /// </summary>
                public virtual string TextValue
                {
                    get => _TextValue;
                    set
                    {
                        _TextValue = value;
                        OnPropertyChanged(nameof(TextValue));
                        _Controller.MarkUnsaved();
                    }
                }


                protected bool _IsLink;
                public virtual string LinkTargetText => null;
                public virtual bool IsLink
                {
                    get => _IsLink;
                    set
                    {
                        _IsLink = value;
                        OnPropertyChanged(nameof(IsLink));
                    }
                }
                public virtual bool CanEdit => true;
                public virtual void Apply()
                {
                }

                public virtual void Undo(string aState, bool aIsLink)
                {
                }
            }

            /// <summary>
            /// Builds its children recursively through the controller's MakeNode, with the same
            /// case-insensitive name order as the roots.
            /// </summary>
            public class ThemeFolderNode : ThemeNodeBase, ISettingGroupNode
            {
                public ThemeFolderNode(VirtualFolder aFolder, ThemeEditorModel aController)
                    : base(aFolder.NameOnly, aController)
                {
                    foreach (var c in aFolder.DirectChildren.OrderBy(m => m.NameOnly, StringComparer.OrdinalIgnoreCase))
                    {
                        var node = aController.MakeNode(c);
                        if (node != null)
                            Children.Add(node);
                    }
                }
            }


            /// <summary>
            /// Typed setting node. It holds the value it was loaded with, an optional edited value
            /// and an optional link target path, and Apply writes these back to its
            /// ProjectTree.Setting.
            /// </summary>
            public abstract class SettingNodeBase<T> : ThemeNodeBase, ILinkBuildingNode, IBindableSettingReceiver<T> where T : struct
            {
                private readonly ProjectTree.Setting _Setting;


                protected SettingNodeBase(ProjectTree.Setting aSetting, ThemeEditorModel aController, T aValue) : base(aSetting.RelativeName, aController)
                {
                    _Setting = aSetting;
                    _InitialValue = aValue;
                    // A linked setting keeps its raw link path as the target and leaves TextValue
                    // null; other settings show their raw text.
                    _IsLink = aSetting.RootIsLink;
                    if (aSetting.RootIsLink)
                        _LinkTargetText = aSetting.RootValue;
                    else
                        base.TextValue = aSetting.RootValue.ToString();
                }

                /// <summary>
                /// A link snapshot is restored by locating the stored path and linking to that node
                /// again. If the path no longer resolves, EndBuildingLink gets null and nothing
                /// changes. A text snapshot clears any link first and then sets the text.
                /// </summary>
                public override void Undo(string aState, bool aIsLink)
                {
                    if (aIsLink)
                    {
                        var node = _Controller.LocateNode(aState);
                        EndBuildingLink(node);
                    }
                    else
                    {
                        IsLink = false;
                        TextValue = aState;
                    }
                }

                public override bool IsLink
                {
                    get
                    {
                        return base.IsLink;
                    }
                    // Any assignment clears the link target. Setting true makes this node the
                    // controller's pending link builder, and the next selection that passes
                    // EndBuildingLink becomes the target; setting false ends that.
                    set
                    {
                        base.IsLink = value;
                        _LinkTargetText = null;
                        OnPropertyChanged(nameof(LinkTargetText));
                        if (value)
                        {
                            _Controller._LinkBuildingNode = this;
                            IsBuildingLink = true;
                            OnPropertyChanged(nameof(IsBuildingLink));
                        }
                        else
                        {
                            if (_Controller._LinkBuildingNode == this)
                                _Controller._LinkBuildingNode = null;
                            IsBuildingLink = false;
                            OnPropertyChanged(nameof(IsBuildingLink));
                        }
                    }
                }

                /// <summary>
                /// The link control is fully opaque while this node waits for a target, and half
                /// opaque otherwise.
                /// </summary>
                public override double LinkOpacity => IsBuildingLink ? 1 : 0.5;

                public override string LinkTargetText => _LinkTargetText;

                /// <summary>
                /// Editing is off while this node waits for a link target.
                /// </summary>
                public override bool CanEdit => !IsBuildingLink;

                /// <summary>
                /// Rejects the node itself and any node whose value type differs, since the cast
                /// then yields null; an int node cannot link to a color node. It does not check
                /// IsBuildingLink, which lets Undo use it directly.
                /// </summary>
                public bool EndBuildingLink(ThemeNodeBase aSelNode)
                {
                    if (aSelNode == this)
                        return false;
                    var v = aSelNode as SettingNodeBase<T>;
                    if (v != null)
                    {
                        _LinkTargetText = v._Setting.MakeRelativePath('/');
                        Value = v.Value;
                        OnValueChanged(Value);
                        OnPropertyChanged(nameof(LinkOpacity));
                        OnPropertyChanged(nameof(IsBuildingLink));
                        OnPropertyChanged(nameof(LinkTargetText));
                        // Sets _IsLink directly, because the IsLink setter would clear the target
                        // text that was just set.
                        _IsLink = true;
                        IsBuildingLink = false;
                        OnPropertyChanged(nameof(IsBuildingLink));
                        OnPropertyChanged(nameof(IsLink));
                        _Controller.MarkUnsaved();
                        return true;
                    }

                    return false;
                }

                /// <summary>
                /// Stays null until Value is assigned, so Apply can tell an edited value from the
                /// loaded one.
                /// </summary>
                private T? _NewValue;
                private T _InitialValue;
                private string _LinkTargetText;

                public T Value
                {
                    get
                    {
                        // With _InitialValue 4 and no edit, Value is 4; after Value = 6, it is 6.
                        return _NewValue ?? _InitialValue;
                    }
                    set
                    {
                        _NewValue = value;
                        OnValueChanged(value);
                    }
                }

                protected virtual void OnValueChanged(T aValue)
                {
                    OnPropertyChanged(nameof(Value));
                }

                public override string TextValue
                {
                    get => base.TextValue;
                    set
                    {
                        base.TextValue = value;
                        // The typed text is also passed to the property inspector service via
                        // TrySetNodeValue.
                        _Controller._GuiService.PropertyInspectorService.TrySetNodeValue(this, value);
                    }
                }

                /// <summary>
                /// A link target takes priority over an edited value. A node with neither leaves
                /// its setting untouched. An edited value that NodeValueToString cannot convert
                /// throws and names the setting.
                /// </summary>
                public override void Apply()
                {
                    if (_LinkTargetText != null)
                    {
                        _Setting.SetIsLink(true);
                        _Setting.SetValue(_LinkTargetText);
                    }
                    else if (_NewValue != null)
                    {
                        _Setting.SetValue(_Controller._GuiService.PropertyInspectorService.NodeValueToString(this) ?? throw new Exception("Invalid value for " + _Setting.RelativeName));
                        _Setting.SetIsLink(false);
                    }
                }
            }

            /// <summary>
            /// Keeps a brush that tracks the current color; each change replaces it with a new
            /// SolidColorBrush and raises Brush.
            /// </summary>
            private class ColorSettingNode : SettingNodeBase<Avalonia.Media.Color>, IColorSettingNode
            {
                public ColorSettingNode(ProjectTree.Setting aSetting, ThemeEditorModel aController, Color aValue) : base(aSetting, aController, aValue)
                {
                    Brush = new SolidColorBrush(aValue);
                }

                protected override void OnValueChanged(Color aValue)
                {
                    Brush = new SolidColorBrush(aValue);
                    OnPropertyChanged(nameof(Brush));
                }

                public Avalonia.Media.Brush Brush { get; private set; }
            }

            private class FontSettingNode : SettingNodeBase<PortableFontSpecifier>, IFontSettingNode
            {
                public FontSettingNode(ProjectTree.Setting aSetting, ThemeEditorModel aController, PortableFontSpecifier aValue) : base(aSetting, aController, aValue)
                {
                    // Runs the value-change hook once at construction, which raises a change
                    // notification for Value.
                    OnValueChanged(aValue);
                }
            }

            private class IntSettingNode : SettingNodeBase<int>, IIntSettingNode
            {
                public IntSettingNode(ProjectTree.Setting aSetting, ThemeEditorModel aController, int aValue) : base(aSetting, aController, aValue)
                {
                }
            }

            private class BoolSettingNode : SettingNodeBase<bool>, IBoolSettingNode
            {
                public BoolSettingNode(ProjectTree.Setting aSetting, ThemeEditorModel aController, bool aValue) : base(aSetting, aController, aValue)
                {
                }
            }

            /// <summary>
            /// The single node waiting for a link target. IsLink = true sets it, and IsLink = false
            /// or an accepted selection clears it.
            /// </summary>
            private ILinkBuildingNode _LinkBuildingNode;

            /// <summary>
            /// Snapshot taken at each selection change: whether the node was a link, and its link
            /// path or text.
            /// </summary>
            private bool _UndoToLink;
            private string _UndoText;

            public string UndoText
            {
                get { return _UndoText; }
                private set
                {
                    _UndoText = value;
                    NotifyPropertyChanged(nameof(UndoText));
                }
            }

            internal void Undo()
            {
                // Acts only when a snapshot exists. The document is then marked unsaved even if no
                // node is selected.
                if (UndoText != null)
                {
                    Tree.SelectedNode?.Undo(UndoText, _UndoToLink);
                    MarkUnsaved();
                }
            }
        }

        /// <summary>
        /// Only the model creates this control, passing itself as Controller.
        /// </summary>
        private ThemeEditorWindowContent(ThemeEditorModel aModel)
        {
            Controller = aModel;
            InitializeComponent();
        }

        public ThemeEditorModel Controller { get; }

        private void GoToTarget_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The node comes from the sender's DataContext; a sender that is not a Control, or
            // whose context is not a node, passes null, which HandleLinkClick ignores.
            UIThreadOperationQueue.BeginInvoke(this, () =>
            {

                Controller.HandleLinkClick((sender as Control)?.DataContext as ThemeEditorModel.ThemeNodeBase);
            });
        }

        private void Undo_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Like link navigation, undo runs through the UI thread operation queue instead of
            // inside the click handler.
            UIThreadOperationQueue.BeginInvoke(this,
            () =>
            {
                Controller.Undo();
            });
        }
    }
}
