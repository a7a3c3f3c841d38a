using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.GUI.Portable.Controls.Trees;
using Xunit;

namespace Dravidor.Tests
{
    public class TreeAndGridTests
    {
        /// <summary>A tree node as the program's own trees hand them to the controls.</summary>
        class Node : TreeNode, IExpandable, INotifyPropertyChanged
        {
            readonly List<Node> _children = new List<Node>();
            bool _expanded;

            public Node(string name, params Node[] children)
            {
                Name = name;
                _children.AddRange(children);
            }

            public TreeModel Tree;
            public string Name { get; }
            public string Size => Name.Length.ToString();
            public bool HasChildren => _children.Count > 0;
            public IEnumerable<TreeNode> Children => _children;
            public bool IsExpanded => _expanded;
            public bool GetIsExpanded() => _expanded;

            public void SetIsExpandedFromGUIThread(bool expanded, ExpandSource source)
            {
                _expanded = expanded;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
            }

            public TreeHierarchyItemLayout GetTreeHierarchyLayout(TreeLayoutPass pass) => Tree.GetLayout(this);

            public event PropertyChangedEventHandler PropertyChanged;
            public override string ToString() => Name;
        }

        static (TreeModel, Node, Node) CreateTree()
        {
            var src = new Node("src", new Node("main.c"), new Node("util.c"));
            var docs = new Node("docs");
            var tree = new TreeModel(new[] { src, docs });
            foreach (var n in new[] { src, docs }.Concat(src.Children.Cast<Node>()))
                n.Tree = tree;
            return (tree, src, docs);
        }

        static string[] Rows(HyperListBox box) => box.PresentedItems.Select(i => i.Item.ToString()).ToArray();

        [AvaloniaFact]
        public void TreeListBoxShowsChildrenOfExpandedNodes()
        {
            var (tree, src, _) = CreateTree();
            var box = new HyperTreeListBox { Tree = tree };
            ControlTests.Show(box);
            Assert.Equal(new[] { "src", "docs" }, Rows(box));

            src.SetIsExpandedFromGUIThread(true, ExpandSource.UserInteraction);
            Assert.Equal(new[] { "src", "main.c", "util.c", "docs" }, Rows(box));
            Assert.Equal(1, tree.GetLayout(src.Children.First()).TreeDepth);
            Assert.Equal(TreeHierarchyItemLayout.TreeMarginElementKind.UpperHalfStanding, tree.GetLayout(src.Children.Last()).Kind);
        }

        [AvaloniaFact]
        public void TreeSelectionReachesTheModel()
        {
            var (tree, _, docs) = CreateTree();
            var box = new HyperTreeListBox { Tree = tree };
            var window = ControlTests.Show(box);
            ControlTests.Click(window, box.PresentedItems.Last());
            Assert.Same(docs, tree.SelectedNode);
            Assert.Equal(new object[] { docs }, tree.SelectedItems.Cast<object>());
        }

        [AvaloniaFact]
        public void ListReportsThePresentedItemsAndSkipsItemsThatMayNotBeSelected()
        {
            var box = new HyperListBox { ItemsSource = new[] { "a", "-", "b" } };
            object[] presented = null;
            box.LayoutPassCompleted += (s, e) => presented = e.PresentedItems;
            box.IsItemSelectable += (s, e) => e.IsSelectable = (string)e.Item != "-";
            var window = ControlTests.Show(box);
            Assert.Equal(new object[] { "a", "-", "b" }, presented);

            ControlTests.Click(window, box.PresentedItems.ElementAt(1));
            Assert.Null(box.SelectedItem);
            box.SelectedItem = "a";
            box.MoveSelection(1);
            Assert.Equal("b", box.SelectedItem);
        }

        [AvaloniaFact]
        public void GridColumnsShareTheWidthByStarsAndRowsFollowTheHeader()
        {
            var (tree, _, _) = CreateTree();
            var grid = new HyperTreeGridBox { Tree = tree };
            grid.Columns.Add(new HyperTreeGridColumn { Header = "N", Width = GridLength.Auto, DisplayMemberBinding = new Binding("Name") });
            grid.Columns.Add(new HyperGridColumn { Header = "Size", Width = new GridLength(2, GridUnitType.Star), DisplayMemberBinding = new Binding("Size") });
            grid.Columns.Add(new HyperGridColumn { Header = "Kind", Width = GridLength.Star });
            ControlTests.Show(grid);
            Dispatcher.UIThread.RunJobs();
            var widths = grid.ColumnWidths;
            Assert.InRange(widths[1], 2 * widths[2] - 2, 2 * widths[2] + 2);
            var firstCell = grid.PresentedItems.First().GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "src");
            Assert.True(widths[0] >= firstCell.DesiredSize.Width);
            var row = grid.PresentedItems.First().GetVisualDescendants().OfType<Grid>().First(g => g.ColumnDefinitions.Count == 3);
            Assert.Equal(widths, row.ColumnDefinitions.Select(c => c.ActualWidth).ToArray());
        }

        [AvaloniaFact]
        public void GridBoxShowsTheBoundValueOfEachColumn()
        {
            var (tree, src, _) = CreateTree();
            var grid = new HyperTreeGridBox { Tree = tree };
            grid.Columns.Add(new HyperTreeGridColumn { Header = "Name", DisplayMemberBinding = new Binding("Name") });
            grid.Columns.Add(new HyperGridColumn { Header = "Size", DisplayMemberBinding = new Binding("Size") });
            ControlTests.Show(grid);
            var firstRow = grid.PresentedItems.First().GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToArray();
            Assert.Equal(new[] { "src", "3" }, firstRow);
        }
    }
}
