/*
 * Turns drags on eight edge and corner thumbs into resize requests. Each DragDelta handler passes
 * its fixed ResizeDirection and the event's drag vector to PerformResize. PerformResize looks up
 * the top-level root that holds this control and splits the vector into horizontal and vertical
 * deltas.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;




namespace Dravidor.GUI.Portable.Controls.Specialized
{
    public partial class ResizeThumbGroupControl : UserControl
    {
        public ResizeThumbGroupControl()
        {
            // Loads the control's markup, which creates the thumbs these handlers serve.
            InitializeComponent();
        }
        /// <summary>
        /// Eight values: four corners and four edges, listed clockwise from the top-left corner.
        /// </summary>
        public enum ResizeDirection
        {
            TopLeft, Top, TopRight, Right, BottomRight, Bottom, BottomLeft, Left
        }

        private void PerformResize(ResizeDirection direction, VectorEventArgs e)
        {
            // GetTopLevel returns null while this control is not attached to a visual tree.
            var top = TopLevel.GetTopLevel(this);
            var hdelta = e.Vector.X;
            var vdelta = e.Vector.Y;
        }

        /// <summary>
        /// Each handler below differs only in the direction it passes on.
        /// </summary>
        private void TopLeftThumb_DragDelta(object sender, VectorEventArgs e)
        {
            PerformResize(ResizeDirection.TopLeft, e);
        }

        private void TopThumb_DragDelta(object sender, VectorEventArgs e)
        {
            PerformResize(ResizeDirection.Top, e);
        }

        private void TopRightThumb_DragDelta(object sender, VectorEventArgs e)
        {
            PerformResize(ResizeDirection.TopRight, e);
        }

        private void RightThumb_DragDelta(object sender, VectorEventArgs e)
        {
            PerformResize(ResizeDirection.Right, e);
        }
        private void BottomRightThumb_DragDelta(object sender, VectorEventArgs e)
        {
            PerformResize(ResizeDirection.BottomRight, e);
        }

        private void BottomThumb_DragDelta(object sender, VectorEventArgs e)
        {
            PerformResize(ResizeDirection.Bottom, e);
        }
        private void BottomLeftThumb_DragDelta(object sender, VectorEventArgs e)
        {
            PerformResize(ResizeDirection.BottomLeft, e);
        }

        /// <summary>
        /// Left edge: this handler uses the last of the eight directions.
        /// </summary>
        private void LeftThumb_DragDelta(object sender, VectorEventArgs e)
        {
            PerformResize(ResizeDirection.Left, e);
        }
    }
}
