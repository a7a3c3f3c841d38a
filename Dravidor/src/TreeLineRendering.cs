using System;
using Avalonia;
using Avalonia.Media;
using Dravidor.GUI.Portable;

/// <summary>Which layout of a tree is asked for; the first pass is made before the rows are measured.</summary>
public enum TreeLayoutPass
{
    FirstPass,
}

/// <summary>
/// Where a node stands in its tree: its depth, how its own tree line runs through its row, the
/// depths whose lines pass through the row (bit n for depth n), and whether it has children.
/// </summary>
public struct TreeHierarchyItemLayout
{
    public enum TreeMarginElementKind
    {
        /// <summary>No line.</summary>
        Blank,
        /// <summary>A line through the whole row: a sibling follows.</summary>
        StraightLine,
        /// <summary>A line from the top to the middle: the last of its siblings.</summary>
        UpperHalfStanding,
        /// <summary>A line from the middle to the bottom: the first node of the tree, with siblings below.</summary>
        LowerHalfStanding,
        /// <summary>The expand button of a node with children.</summary>
        Expander,
    }

    public int TreeDepth;
    public TreeMarginElementKind Kind;
    public bool HasChildren;
    public bool HasInboundLine;
    public long ContinuingDepthMask;

    public bool MatchesLayout(TreeHierarchyItemLayout other)
        => TreeDepth == other.TreeDepth && Kind == other.Kind && HasChildren == other.HasChildren && HasInboundLine == other.HasInboundLine && ContinuingDepthMask == other.ContinuingDepthMask;
}

/// <summary>Draws the lines and expand buttons of tree rows.</summary>
public static class TreeLineRendering
{
    /// <summary>
    /// The tree margin of a row whose data context is a tree node: as wide as the node's depth
    /// asks, with the connector and, for a node with children, the expand button, which toggles
    /// the node.
    /// </summary>
    public class TreeLinesControl : Avalonia.Controls.Control
    {
        Rect _button;

        IExpandable Node => DataContext as IExpandable;

        TreeHierarchyItemLayout Layout => Node?.GetTreeHierarchyLayout(TreeLayoutPass.FirstPass) ?? default;

        protected override Size MeasureOverride(Size availableSize) => new Size(GetXOffsetForTreeDepth(Layout.TreeDepth), IndentPerLevel);

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            var pen = new Pen(Brushes.Gray, 1);
            var layout = Layout;
            _button = RenderParentGridElements(context, Bounds.Size, layout.HasChildren, layout.Kind, false, pen, pen);
        }

        protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            if (Node != null && _button.Contains(e.GetPosition(this)))
            {
                Node.SetIsExpandedFromGUIThread(!Node.GetIsExpanded(), Dravidor.Core.Tools.ExpandSource.UserInteraction);
                e.Handled = true;
            }
        }

        /// <summary>How far each level is indented.</summary>
        public const int IndentPerLevel = 16;
        const int ButtonSize = 8;

        /// <summary>The layout of one row, as the overlay that draws the vertical lines needs it.</summary>
        public struct GridLayout
        {
            public int TreeDepth;
            public TreeHierarchyItemLayout.TreeMarginElementKind Kind;
            public bool HasInboundLine;
            public long CurrentDepthMask;
            public int[] ExtraLineCoordinates;
            public bool IsExpandButtonUpperHalf;
        }

        /// <summary>Where the content of a row at <paramref name="depth"/> starts.</summary>
        public static int GetXOffsetForTreeDepth(int depth) => (depth + 1) * IndentPerLevel;

        /// <summary>Where the vertical line of <paramref name="depth"/> runs.</summary>
        public static double GetLineXForTreeDepth(int depth) => depth * IndentPerLevel + IndentPerLevel / 2 + 0.5;

        public static GridLayout ComputeParentGridLayout(TreeHierarchyItemLayout layout, Size rowSize)
            => new GridLayout
            {
                TreeDepth = layout.TreeDepth,
                Kind = layout.HasChildren ? TreeHierarchyItemLayout.TreeMarginElementKind.Expander : layout.Kind,
                HasInboundLine = layout.HasInboundLine || layout.Kind == TreeHierarchyItemLayout.TreeMarginElementKind.StraightLine,
                CurrentDepthMask = layout.ContinuingDepthMask,
                IsExpandButtonUpperHalf = rowSize.Height > 2 * IndentPerLevel,
            };

        /// <summary>
        /// Draws the connector from the row's tree line to its content and, for a node with
        /// children, the expand button; returns the button's area (empty without one).
        /// </summary>
        public static Rect RenderParentGridElements(DrawingContext context, Size area, bool hasChildren, TreeHierarchyItemLayout.TreeMarginElementKind kind,
            bool isExpandButtonUpperHalf, Pen pen, Pen gridPen)
        {
            double x = area.Width - IndentPerLevel / 2 - 0.5;
            double y = isExpandButtonUpperHalf ? IndentPerLevel / 2 : Math.Round(area.Height / 2) + 0.5;
            if (gridPen != null)
                context.DrawLine(gridPen, new Point(x, y), new Point(area.Width, y));
            if (!hasChildren)
                return default;
            var box = new Rect(x - ButtonSize / 2, y - ButtonSize / 2, ButtonSize, ButtonSize);
            context.DrawRectangle(Brushes.Transparent, pen, box);
            context.DrawLine(pen, new Point(box.Left + 2, y), new Point(box.Right - 2, y));
            return box.Inflate(2);
        }
    }
}
