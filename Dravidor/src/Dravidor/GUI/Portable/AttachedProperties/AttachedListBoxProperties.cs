/*
 * Binds the opacity of each item container of a ListBox to a binding given in XAML. Setting
 * OpacityBinding on a ListBox hooks its Loaded event. On load, the ListBoxItem control theme for
 * the current theme variant is looked up. A new theme, based on the box's existing
 * ItemContainerTheme or else that default theme, adds an Opacity setter carrying the binding.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Interactivity;
using Avalonia.Reactive;
using Avalonia.Styling;

namespace Dravidor.GUI.Portable.AttachedProperties
{
	public class AttachedListBoxProperties
	{
		public static readonly AttachedProperty<AttachedBinding> OpacityBindingProperty =
			AvaloniaProperty.RegisterAttached<ModalContentProperties, Visual, AttachedBinding>
			("OpacityBinding", defaultBindingMode: BindingMode.OneTime);

		public static AttachedBinding GetOpacityBinding(Visual target) => target.GetValue(OpacityBindingProperty);
		public static void SetOpacityBinding(Visual target, AttachedBinding value) => target.SetValue(OpacityBindingProperty, value);

		static AttachedListBoxProperties()
		{
			OpacityBindingProperty.Changed.AddClassHandler<ListBox>(OnOpacityBindingChanged);
		}

		private static void OnOpacityBindingChanged(ListBox listBox, AvaloniaPropertyChangedEventArgs e)
		{
			listBox.Loaded += Box_Loaded;
		}

		private static void Box_Loaded(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			var box = (ListBox)sender;

			var binding = GetOpacityBinding(box)?.Binding;

			// Without a resolvable ListBoxItem control theme or a binding, the box keeps its
			// current item theme.
			if (box.TryFindResource(typeof(ListBoxItem), box.ActualThemeVariant, out var res))
			{
				if (res is ControlTheme ct && binding!=null)
				{
					var newTheme = new ControlTheme(typeof(ListBoxItem))
					{
						BasedOn = box.ItemContainerTheme ?? ct,
					};
					newTheme.Setters.Add(new Setter(Visual.OpacityProperty, binding));
					box.ItemContainerTheme = newTheme;
				}
			}
		}
	}

	public class AttachedBinding
	{
		/// <summary>
		/// Makes XAML assign the Binding object itself to this property instead of binding the
		/// property to it.
		/// </summary>
		[Avalonia.Data.AssignBinding]
		public Binding Binding { get; set; }
	}
}
