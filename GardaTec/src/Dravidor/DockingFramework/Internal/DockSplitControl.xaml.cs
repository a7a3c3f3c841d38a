/*
 * Shows a DockSplit as two panes with a splitter, and rearranges them to follow the split's
 * orientation and lengths. When Split is set, the control stops listening to the old split,
 * subscribes to the new one, and refreshes everything at once. Split lengths reach the layout
 * through two LengthMapper objects exposed by Controller, one for each orientation. Only the
 * mapper whose orientation matches the split passes its lengths through. The other mapper reports
 * one star for the first length and zero for the second, and ignores writes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Dravidor.Core.Tools;

namespace Dravidor.DockingFramework.Internal
{
    /// <summary>
    /// Interaction logic for DockSplitControl.xaml
    /// </summary>
    partial class DockSplitControl : UserControl
    {
        public DockSplitControl()
        {
            // Controller is assigned before InitializeComponent. It is get-only and raises no
            // change notification, so anything that reads it while the component initializes
            // already finds the instance.
            Controller = new ControllerImpl();
            InitializeComponent();
        }

        public DockSplit Split { get => (DockSplit)GetValue(SplitProperty); set => SetValue(SplitProperty, value); }

        public class LengthMapper : NotifyPropertyChangedImpl
        {
            readonly Orientation _Orientation;
            bool _IsActive;
            DockSplit _Split;

            public LengthMapper(Orientation o)
            {
                _Orientation = o;

            }

            /// <summary>
            /// The setters write to the split only while this mapper is active, so changes that
            /// arrive through the mapper of the other orientation never alter the split.
            /// </summary>
            public GridLength FirstLength { get => _IsActive ? _Split.FirstLength : new GridLength(1, GridUnitType.Star); set { if (_IsActive) _Split.FirstLength = value; } }
            public GridLength SecondLength { get => _IsActive ? _Split.SecondLength : new GridLength(0); set { if (_IsActive) _Split.SecondLength = value; } }

            public void Update(DockSplit split)
            {
                // A null split makes the comparison false, so the mapper goes inactive. For
                // example, with a vertical split the vertical mapper becomes active and the
                // horizontal one inactive.
                _IsActive = split?.SplitOrientation == _Orientation;
                _Split = split;
                // Both lengths are announced even when only one changed, because activation may
                // have switched and changed what both getters return.
                OnPropertyChanged(nameof(FirstLength));
                OnPropertyChanged(nameof(SecondLength));
            }
        }

        public class ControllerImpl : NotifyPropertyChangedImpl
        {
            public LengthMapper HorizontalLengthMapper { get; }
            public LengthMapper VerticalLengthMapper { get; }

            public ControllerImpl()
            {
                HorizontalLengthMapper = new LengthMapper(Orientation.Horizontal);
                VerticalLengthMapper = new LengthMapper(Orientation.Vertical);
            }
        }

        public ControllerImpl Controller { get; }

        void Split_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Both mappers are refreshed on any length or orientation change, since an orientation
            // change can move which one is active.
            if (e.PropertyName == "Orientation" || e.PropertyName == nameof(DockSplit.FirstLength) || e.PropertyName == nameof(DockSplit.SecondLength))
            {
                Controller.VerticalLengthMapper.Update(Split);
                Controller.HorizontalLengthMapper.Update(Split);
            }
            // The grid is rearranged only when the orientation changes; length changes flow
            // through the mappers alone.
            if (e.PropertyName == "Orientation")
                ApplyOrientation(Split.SplitOrientation);
        }

        void ApplyOrientation(Orientation o)
        {
            var isHorizontal = o == Orientation.Horizontal;
            Grid.SetColumn(second, isHorizontal ? 1 : 0);
            Grid.SetRow(second, isHorizontal ? 0 : 1);
            splitter.ResizeDirection = isHorizontal ? GridResizeDirection.Columns : GridResizeDirection.Rows;
            // Falls back to 5 when there is no split or the split has no theme.
            var splitterSize = Split?.Theme?.SplitterSize ?? 5;
            // NaN lets WPF size the splitter automatically along the stretched dimension.
            splitter.Width = isHorizontal ? splitterSize : double.NaN;
            splitter.Height = isHorizontal ? double.NaN : splitterSize;
            splitter.HorizontalAlignment = isHorizontal ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
            splitter.VerticalAlignment = isHorizontal ? VerticalAlignment.Stretch : VerticalAlignment.Bottom;
            // Keeps 5 units free on the side of the first pane that faces the splitter.
            first.Margin = isHorizontal ? new Thickness(0, 0, 5, 0) : new Thickness(0, 0, 0, 5);
        }

        /// <summary>
        /// The control follows the split it shows: its lengths and orientation now and on each change.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property != SplitProperty)
                return;
            // Unsubscribing from the previous split stops a split that has been replaced from
            // driving this control.
            if (e.OldValue is DockSplit old)
                old.PropertyChanged -= Split_PropertyChanged;
            if (e.NewValue is DockSplit split)
            {
                split.PropertyChanged += Split_PropertyChanged;
                // The made-up "Orientation" event runs the full refresh path: both mappers update
                // and the orientation is applied straight away.
                Split_PropertyChanged(split, new PropertyChangedEventArgs("Orientation"));
            }
        }

        public static readonly DependencyProperty SplitProperty = DependencyProperty.Register(nameof(Split), typeof(DockSplit), typeof(DockSplitControl), new PropertyMetadata(null));
    }
}
