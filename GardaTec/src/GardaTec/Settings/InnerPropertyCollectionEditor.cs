/*
 * Edits a collection of settings shown in a tree and shows the name and help text of the selected
 * setting. When the Tree dependency property changes, OnPropertyChanged passes the new tree to the
 * nested model. The model moves its selection handler to that tree and rebuilds the summary, then
 * raises a change notification for bindings. The two event handlers fill each item's editor from
 * an ancestor's data context and keep category nodes from being selected.
 */
using Dravidor.Core.Settings;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.GUI.Portable.Lists;
using System.Windows;
using System.Windows.Controls;

namespace GardaTec.Settings
{
    public partial class InnerPropertyCollectionEditor : UserControl
    {
        public InnerPropertyCollectionEditor()
        {
            // Model is created before InitializeComponent, so it is already non-null while the
            // component initializes. It has only a getter, so this is its single assignment.
            Model = new ModelImpl();
            InitializeComponent();
        }

        public TreeControl<SettingNode.NodeBase> Tree
        {
            get => (TreeControl<SettingNode.NodeBase>)GetValue(TreeProperty);
            set => SetValue(TreeProperty, value);
        }
        /// <summary>
        /// Registered without metadata, so Tree defaults to null. Changes reach the model through
        /// the OnPropertyChanged override rather than a property-changed callback.
        /// </summary>
        public static readonly DependencyProperty TreeProperty = DependencyProperty.Register(nameof(Tree), typeof(TreeControl<SettingNode.NodeBase>), typeof(InnerPropertyCollectionEditor));
        public bool CollapseHeader
        {
            get => (bool)GetValue(CollapseHeaderProperty);
            set => SetValue(CollapseHeaderProperty, value);
        }
        public bool ShowDetails
        {
            get => (bool)GetValue(ShowDetailsProperty);
            set => SetValue(ShowDetailsProperty, value);
        }
        /// <summary>
        /// CollapseHeader defaults to false and ShowDetails defaults to true.
        /// </summary>
        public static readonly DependencyProperty CollapseHeaderProperty = DependencyProperty.Register(nameof(CollapseHeader), typeof(bool), typeof(InnerPropertyCollectionEditor), new PropertyMetadata(false));
        public static readonly DependencyProperty ShowDetailsProperty = DependencyProperty.Register(nameof(ShowDetails), typeof(bool), typeof(InnerPropertyCollectionEditor), new PropertyMetadata(true));

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == TreeProperty)
                Model.SetTree(e.NewValue as TreeControl<SettingNode.NodeBase>);
        }

        public ModelImpl Model { get; }

        public class ModelImpl : NotifyPropertyChangedImpl
        {
            private TreeControl<SettingNode.NodeBase> _Tree;
            private SettingNodeSummary _SelectedNodeSummary;

            public ModelImpl()
            {
            }

            internal void SetTree(TreeControl<SettingNode.NodeBase> tree)
            {
                // Unhooking the old tree first stops its selection changes from still updating
                // this model after it has been replaced.
                if (_Tree != null)
                    _Tree.SelectionChanged -= OnTreeSelectionChanged;
                _Tree = tree;
                if (_Tree != null)
                    _Tree.SelectionChanged += OnTreeSelectionChanged;
                // The summary is rebuilt at once so it matches the new tree's current selection
                // without waiting for the next selection change.
                UpdateSelectedNodeSummary();
            }

            private void OnTreeSelectionChanged(object sender, SelectionChangedArgs<SettingNode.NodeBase, ISelectionContext> e)
            {
                UpdateSelectedNodeSummary();
            }

            private void UpdateSelectedNodeSummary()
            {
                SettingNodeSummary summary = null;
                // Only SettingItem nodes produce a summary, with HelpText becoming Description.
                // Any other node kind, no selection or no tree gives null.
                if (_Tree?.SelectedNode is SettingNode.SettingItem setting)
                    summary = new SettingNodeSummary(setting.Name, setting.HelpText);
                _SelectedNodeSummary = summary;
                // Raised on every update, even when the summary stays null.
                OnPropertyChanged(nameof(SelectedNodeSummary));
            }

            public SettingNodeSummary SelectedNodeSummary => _SelectedNodeSummary;

            /// <summary>
            /// Immutable: both values are fixed in the constructor, so a new selection gets a new
            /// instance.
            /// </summary>
            public class SettingNodeSummary
            {
                public string Name { get; }
                public string Description { get; }

                public SettingNodeSummary(string name, string description)
                {
                    Name = name;
                    Description = description;
                }
            }
        }

        private void FolderSelector_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ContentControl cc)
            {
                var editingContext = cc.DataContext as IStringEditingContext;
                // The editor comes from the enclosing list editor's data context (the nearest
                // element up the tree whose data context offers one); without one, the default
                // content is left as it is.
                for (DependencyObject p = cc; p != null; p = System.Windows.Media.VisualTreeHelper.GetParent(p))
                {
                    // The search starts at cc itself and moves up through visual parents. The
                    // first match wins, so the nearest offering data context supplies the editor.
                    if ((p as FrameworkElement)?.DataContext is IPresentableListSettingWithCustomEditor editor)
                    {
                        cc.Content = editor.CreateItemEditor(editingContext);
                        break;
                    }
                }
            }
        }

        private void HyperTreeGridBox_IsItemSelectable(object sender, HyperListBox.IsItemSelectableEventArgs e)
        {
            // Only category nodes are blocked. IsSelectable is left as it was for all other items.
            if (e.Item is ISettingCategoryNode)
                e.IsSelectable = false;
        }
    }
}
