/*
 * Provides a resize grip that places itself on the side opposite its Orientation. It docks on the
 * far side of a DockPanel, stretches along that edge, takes ResizeGripSize as its thickness and
 * shows the matching resize cursor. The constructor applies this layout once for the default
 * values. OnPropertyChanged applies it again whenever Orientation or ResizeGripSize changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dravidor.DockingFramework.Internal
{
    public class DirectionalThumb : System.Windows.Controls.Primitives.Thumb
    {
        /// <summary>
        /// Default values raise no change notification, so without this call the thumb would keep
        /// WPF's default alignment and size until a property was set.
        /// </summary>
        public DirectionalThumb() => ApplyOrientation(Orientation);

        public static readonly DependencyPropertyHandle<Dock> OrientationProperty = DependencyPropertyBuilder<Dock>.Register<DirectionalThumb>(nameof(Orientation), Dock.Left, PropertyFlags.None);
        public Dock Orientation { get => OrientationProperty.GetValue(this); set => OrientationProperty.SetValue(this, value); }

        /// <summary>
        /// The default thickness is zero, so the grip takes no space until a size is assigned.
        /// </summary>
        public static readonly DependencyPropertyHandle<double> ResizeGripSizeProperty = DependencyPropertyBuilder<double>.Register<DirectionalThumb>(nameof(ResizeGripSize), 0.0, PropertyFlags.None);
        public double ResizeGripSize { get => ResizeGripSizeProperty.GetValue(this); set => ResizeGripSizeProperty.SetValue(this, value); }


        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Both properties feed ApplyOrientation, so a change to either rebuilds the whole
            // layout from the current values.
            if (((PropertyChangeFilter)OrientationProperty).Matches(e.Property) || ((PropertyChangeFilter)ResizeGripSizeProperty).Matches(e.Property))
                ApplyOrientation(Orientation);
        }

        /// <summary>
        /// For example, Orientation Top gives a grip docked at the bottom, stretched horizontally,
        /// with Height equal to ResizeGripSize and a north-south cursor. Setting the other
        /// dimension to NaN returns it to automatic sizing.
        /// </summary>
        private void ApplyOrientation(Dock orientation)
        {
            switch (orientation)
            {
                case Dock.Left:
                    VerticalAlignment = VerticalAlignment.Stretch;
                    HorizontalAlignment = HorizontalAlignment.Right;
                    Width = this.ResizeGripSize;
                    Height = double.NaN;
                    Cursor = Cursors.SizeWE;
                    DockPanel.SetDock(this, Dock.Right);
                    break;

                case Dock.Right:
                    VerticalAlignment = VerticalAlignment.Stretch;
                    HorizontalAlignment = HorizontalAlignment.Left;
                    Width = this.ResizeGripSize;
                    Height = double.NaN;
                    Cursor = Cursors.SizeWE;
                    DockPanel.SetDock(this, Dock.Left);
                    break;

                case Dock.Top:
                    VerticalAlignment = VerticalAlignment.Bottom;
                    HorizontalAlignment = HorizontalAlignment.Stretch;
                    Width = double.NaN;
                    Height = this.ResizeGripSize;
                    Cursor = Cursors.SizeNS;
                    DockPanel.SetDock(this, Dock.Bottom);
                    break;
                case Dock.Bottom:
                    VerticalAlignment = VerticalAlignment.Top;
                    HorizontalAlignment = HorizontalAlignment.Stretch;
                    Width = double.NaN;
                    Height = this.ResizeGripSize;
                    Cursor = Cursors.SizeNS;
                    DockPanel.SetDock(this, Dock.Top);
                    break;
            }
        }
    }
}
