/*
 * Lays children out in one horizontal row, each at its desired width plus ItemPadding, separated
 * by ItemMargin, with Padding around the row. MeasureOverride records the total auto-stretch
 * weight and the leftover width, and ArrangeOverride then shares that leftover among weighted
 * children, so arrange relies on the preceding measure. Buttons and toggle buttons that are added
 * get a toolbar theme from resources.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Dravidor.Core.Tools;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public class ToolBar : Panel
    {
        public static readonly StyledProperty<Thickness> PaddingProperty =
            PropertyRegistrar<Thickness>.RegisterAffectingProperty<ToolBar>(nameof(Padding), default, HighlightFlags.Strikethrough | HighlightFlags.Shadow);

        public static readonly StyledProperty<Thickness> ItemPaddingProperty =
            PropertyRegistrar<Thickness>.RegisterAffectingProperty<ToolBar>(nameof(ItemPadding), default, HighlightFlags.Strikethrough | HighlightFlags.Shadow);

        public static readonly StyledProperty<Thickness> ItemMarginProperty =
            PropertyRegistrar<Thickness>.RegisterAffectingProperty<ToolBar>(nameof(ItemMargin), default, HighlightFlags.Strikethrough | HighlightFlags.Shadow);

        /// <summary>
        /// Children default to weight 0 and keep their desired width; a positive weight makes a
        /// child share the leftover width, so a weight of 2 gets twice the extra width of a weight
        /// of 1.
        /// </summary>
        public static readonly AttachedProperty<double> AutoStretchWeightProperty =
            AvaloniaProperty.RegisterAttached<ToolBar, Visual, double>("AutoStretchWeight", 0);

        /// <summary>
        /// Written by MeasureOverride and read by ArrangeOverride; the budget is negative when the
        /// children need more than the available width.
        /// </summary>
        double _TotalAutoStretchWeight, _RemainingAutoStretchBudget;

        public Thickness Padding
        {
            get => GetValue(PaddingProperty);
            set => SetValue(PaddingProperty, value);
        }

        public Thickness ItemPadding
        {
            get => GetValue(ItemPaddingProperty);
            set => SetValue(ItemPaddingProperty, value);
        }

        public Thickness ItemMargin
        {
            get => GetValue(ItemMarginProperty);
            set => SetValue(ItemMarginProperty, value);
        }

        protected override void ChildrenChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var item in e.NewItems.EnsureNotNull())
            {
                // ToggleButton derives from Button, so it must be tested first or toggle buttons
                // would get the plain button theme. The binding is dynamic, so the theme follows
                // resource changes.
                if (item is ToggleButton)
                    ((ToggleButton)item)[!ThemeProperty] = new DynamicResourceExtension("ToolbarToggleButton");
                else if (item is Button)
                    ((Button)item)[!ThemeProperty] = new DynamicResourceExtension("ToolBarButton");
            }

            base.ChildrenChanged(sender, e);
        }

        public static double GetAutoStretchWeight(Visual element)
        {
            return element.GetValue(AutoStretchWeightProperty);
        }

        public static void SetAutoStretchWeight(Visual element, double value)
        {
            element.SetValue(AutoStretchWeightProperty, value);
        }

        /// <summary>
        /// Every child is measured against the whole available size, not what earlier children
        /// leave. Example: width 300, Padding 4 left and right, ItemPadding 2+2, ItemMargin 1+1 and
        /// children 50 and 70 wide give a desired width of 8 + 56 + 76 = 140 and a budget of 160.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            double maxHeight = 0;
            double totalStretch = 0;
            var padding = Padding;
            var itemPadding = ItemPadding;
            var itemMargin = ItemMargin;
            double desiredWidth = padding.HorizontalSum();
            foreach (Control c in Children)
            {
                c.Measure(availableSize);
                maxHeight = Math.Max(c.DesiredSize.Height, maxHeight);
                desiredWidth += c.DesiredSize.Width + itemPadding.HorizontalSum() + itemMargin.HorizontalSum();
                // Every child with a positive weight adds its weight, so the stored total is the sum
                // of the weights of stretchable children.
                if (GetAutoStretchWeight(c) > 0)
                    totalStretch += GetAutoStretchWeight(c);
            }

            _TotalAutoStretchWeight = totalStretch;
            _RemainingAutoStretchBudget = availableSize.Width - desiredWidth;

            // The panel always asks for the full available width; its height is the tallest child,
            // rounded, plus the vertical Padding, ItemPadding and ItemMargin.
            return new Size(availableSize.Width, Math.Round(maxHeight) + Padding.VerticalSum() + ItemPadding.VerticalSum()
                                                           + ItemMargin.VerticalSum());
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Thickness padding = Padding, itemPadding = ItemPadding, itemMargin = ItemMargin;
            double currOffsetH = padding.Left;
            double availInnerHeight = finalSize.Height - padding.VerticalSum() - itemMargin.VerticalSum();
            bool centerLine = false;
            foreach (Control c in Children)
        {
                var desiredSize = c.DesiredSize;
                double stretch = GetAutoStretchWeight(c);
                // Stretching needs a positive weight, total and budget; when the children
                // overflow, none of them stretches and each keeps its desired width.
                if (stretch > 0 && _TotalAutoStretchWeight > 0 && _RemainingAutoStretchBudget > 0)
                {
                    // With the budget of 160 and weights 1 and 3, the children gain 40 and 120 and
                    // become 90 and 190 wide.
                    double increase = _RemainingAutoStretchBudget * (stretch / _TotalAutoStretchWeight);
                    desiredSize = new Size(desiredSize.Width + increase,
                        desiredSize.Height);
                }

                Rect rect;
                if (centerLine)
                    rect = new Rect(currOffsetH + itemMargin.Left, padding.Top + itemMargin.Top +
                        (int)((availInnerHeight - Math.Round(desiredSize.Height) - itemPadding.VerticalSum()) / 2),
                        Math.Round(desiredSize.Width) + itemPadding.HorizontalSum(),
                        Math.Round(desiredSize.Height) + itemPadding.VerticalSum());
                else
                    rect = new Rect(currOffsetH + itemMargin.Left, padding.Top + itemMargin.Top,
                        Math.Round(desiredSize.Width) + itemPadding.HorizontalSum(), finalSize.Height - padding.VerticalSum() - itemMargin.VerticalSum());
                // Each slot starts after ItemMargin.Left, is the rounded width plus ItemPadding,
                // and spans the full height minus Padding and ItemMargin.
                c.Arrange(rect);
                // The offset is truncated to a whole number: the 90-wide child, with ItemPadding 4
                // and ItemMargin 2, moves the next start from 4 to 100.
                currOffsetH += (int)(Math.Round(desiredSize.Width) + itemPadding.HorizontalSum() + itemMargin.HorizontalSum());
            }

            return finalSize;
        }
    }
}

/// <summary>
/// Sums of opposite sides of a Thickness, which ToolBar uses for its horizontal and vertical
/// totals.
/// </summary>
internal static class ThicknessExtensions
{
    public static double VerticalSum(this Avalonia.Thickness thickness)
    {
        return thickness.Top + thickness.Bottom;
    }

    public static double HorizontalSum(this Avalonia.Thickness thickness)
    {
        return thickness.Left + thickness.Right;
    }
}
