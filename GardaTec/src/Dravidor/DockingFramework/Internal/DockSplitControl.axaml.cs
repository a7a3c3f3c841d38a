/*
 * Shows the two panes of a DockSplit in a grid with a GridSplitter between them, and moves the
 * second pane and the splitter whenever the split's orientation changes. Controller holds two
 * LengthMapper objects, one per orientation. Only the mapper whose orientation matches the split
 * passes its lengths through; the other reports fixed values. The control watches the current
 * split's PropertyChanged and refreshes both mappers when the orientation or either length
 * changes.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Dravidor.Core.Tools;
using Avalonia;
using System.ComponentModel;

namespace Dravidor.DockingFramework.Internal
{
	internal partial class DockSplitControl : UserControl
	{
		public DockSplitControl()
		{
			InitializeComponent();
		}

        public static readonly StyledProperty<DockSplit?> SplitProperty = AvaloniaProperty.Register<DockSplitControl, DockSplit?>(nameof(Split));

        public ControllerImpl Controller { get; } = new();

        public DockSplit? Split
        {
            get => GetValue<DockSplit?>(SplitProperty);
            set => SetValue(SplitProperty, value);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == SplitProperty)
            {
                // Detaching from the old split stops a replaced split from still driving this
                // control.
                if (change.OldValue is DockSplit oldSplit)
                    oldSplit.PropertyChanged -= Split_PropertyChanged;
                if (change.NewValue is DockSplit newSplit)
                {
                    newSplit.PropertyChanged += Split_PropertyChanged;
                    ApplyOrientation(newSplit.Orientation);
                }

                // Both mappers refresh even when the new value is null, which leaves both
                // inactive.
                Controller.VerticalLengthMapper.Update(Split);
                Controller.HorizontalLengthMapper.Update(Split);
            }
        }

        private void Split_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(DockSplit.Orientation) or nameof(DockSplit.FirstLength) or nameof(DockSplit.SecondLength))
            {
                Controller.VerticalLengthMapper.Update(Split);
                Controller.HorizontalLengthMapper.Update(Split);
            }

            // The mappers have already been refreshed above before the layout is rearranged.
            if (e.PropertyName == nameof(DockSplit.Orientation))
                ApplyOrientation(Split!.Orientation);
        }

        private void ApplyOrientation(Orientation orientation)
        {
            // A Horizontal split puts the panes side by side in columns, so the splitter bar
            // itself stands vertical.
            bool isVertical = orientation == Orientation.Horizontal;
            
            Grid.SetColumn(second, isVertical ? 1 : 0);
            Grid.SetRow(second, !isVertical ? 1 : 0);
            splitter.ResizeDirection = isVertical ? GridResizeDirection.Columns : GridResizeDirection.Rows;

            // Falls back to 5 when there is no split or theme.
            int splitterSize = Split?.Theme?.SplitterSize ?? 5;
            // NaN clears the fixed size, so the splitter stretches along the axis it spans.
            splitter.Width = isVertical ? splitterSize : double.NaN;
            splitter.Height = isVertical ? double.NaN : splitterSize;
            splitter.HorizontalAlignment = isVertical ? Avalonia.Layout.HorizontalAlignment.Right : Avalonia.Layout.HorizontalAlignment.Stretch;
            splitter.VerticalAlignment = isVertical ? Avalonia.Layout.VerticalAlignment.Stretch : Avalonia.Layout.VerticalAlignment.Bottom;
            first.Margin = isVertical ? new Avalonia.Thickness(0, 0, 5, 0) : new Avalonia.Thickness(0, 0, 0, 5);
        }
        
		public class LengthMapper : NotifyPropertyChangedImpl
		{
			private readonly Orientation _Orientation;
            private bool _IsActive;

			private DockSplit? _Split;

			public LengthMapper(Orientation orientation)
			{
				_Orientation = orientation;
			}

			public GridLength FirstLength
			{
				// When inactive, the first track takes all the space (1*) and the second none; for
				// a Vertical split, the Horizontal mapper reports 1* and 0, collapsing the unused
				// column.
				get => _IsActive ? _Split!.FirstLength : new GridLength(1, GridUnitType.Star);
				set
				{
					// Writes are dropped while inactive, so resizing a collapsed track never
					// reaches the split.
					if (_IsActive)
						_Split!.FirstLength = value;
				}
			}

			public GridLength SecondLength
			{
				get => _IsActive ? _Split!.SecondLength : new GridLength(0);
				set
				{
					if (_IsActive)
						_Split!.SecondLength = value;
				}
			}

			public void Update(DockSplit? split)
			{
				// A null split compares unequal, so the mapper becomes inactive.
				_IsActive = split?.Orientation == _Orientation;
				_Split = split;
				OnPropertyChanged(nameof(FirstLength));
				OnPropertyChanged(nameof(SecondLength));
			}
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public LengthMapper HorizontalLengthMapper { get; } = new(Orientation.Horizontal);
			public LengthMapper VerticalLengthMapper { get; } = new(Orientation.Vertical);
		}
	}
}
