/*
 * A ToggleButton, styled as a plain ToggleButton, that also sets the :itempointerover pseudo-class
 * while the pointer is over the list item, grid row or hyper grid item containing it, so styles
 * can react to hovering anywhere on that row. When the button is attached to the visual tree, it
 * finds the nearest such ancestor, listens to that ancestor's property changes and updates the
 * pseudo-class on each IsPointerOver change. Icon and InactiveOpacity are plain styled properties,
 * and InactiveOpacity defaults to 0.4.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Dravidor.GUI.Portable.Controls.HyperGrid;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    [PseudoClasses(":itempointerover")]
    public class FavoriteItemButton : ToggleButton
    {
    protected override System.Type StyleKeyOverride => typeof(Avalonia.Controls.Primitives.ToggleButton);

        public static readonly StyledProperty<IImage> IconProperty = AvaloniaProperty.Register<FavoriteItemButton, IImage>(nameof(Icon));
        public static readonly StyledProperty<double> InactiveOpacityProperty = AvaloniaProperty.Register<FavoriteItemButton, double>(nameof(InactiveOpacity), .4);

        TemplatedControl _Item;

        protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            TemplatedControl item = null;
            // The walk starts at the button itself and stops at the first match; with no match,
            // item stays null and the pseudo-class is cleared.
            for (Visual v = this; v != null; v = v.GetVisualParent())
            {
                if (v is ListBoxItem b)
                {
                    item = b;
                    break;
                }

                if (v is DataGridRow r)
                {
                    item = r;
                    break;
                }

                if (v is HyperGridBoxItem gb)
                {
                    item = gb;
                    break;
                }
            }

            SetItem(item);
        }

        void SetItem(TemplatedControl item)
        {
            // Detaching from the old item first means that re-attaching under another row leaves a
            // handler only on the new item.
            if (_Item != null) _Item.PropertyChanged -= _Item_PropertyChanged;
            _Item = item;
            if (_Item != null) _Item.PropertyChanged += _Item_PropertyChanged;
            // Evaluated at once, because the pointer may already be over the new item and no
            // change event would report it.
            OnItemPointerOverChanged();
        }

        void _Item_PropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == InputElement.IsPointerOverProperty)
                OnItemPointerOverChanged();
        }

        void OnItemPointerOverChanged()
        {
            PseudoClasses.Set(":itempointerover", _Item?.IsPointerOver ?? false);
        }

        public IImage Icon
        {
            get => GetValue(IconProperty); set => SetValue(IconProperty, value);
        }

        //Avalonia fails to draw grayscale icons in the ToggleButton.
        //So we manually fix the opacity until this is resolved.
        public double InactiveOpacity
        {
            get => GetValue(InactiveOpacityProperty);
            set => SetValue(InactiveOpacityProperty, value);
        }
    }
}
