/*
 * Provides a font picker control whose Font styled property is mirrored by a nested model holding
 * the system font families, a name filter and an integer size. The model is created on first use
 * of PopupModel. After that, every change to Font is copied into the model by ApplyFont. The
 * model's FontFamily and FontSize setters build a new specifier and write it back to Font, which
 * raises the change again and makes ApplyFont re-read it and clear the filter.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Theming;

namespace Dravidor.IDE.GUI.DialogWindows
{
	public partial class SimpleFontSelector : UserControl
	{
		public static readonly StyledProperty<PortableFontSpecifier> FontProperty =
			AvaloniaProperty.Register<SimpleFontSelector, PortableFontSpecifier>(nameof(Font));

		private SimpleFontSelectorModel _PopupModel;

		public SimpleFontSelector()
		{
			InitializeComponent();
		}

		public PortableFontSpecifier Font
		{
			get => GetValue(FontProperty);
			set => SetValue(FontProperty, value);
		}

		/// <summary>
		/// The model is created on first access only; its constructor reads the current Font, so
		/// changes made earlier are not lost.
		/// </summary>
		public SimpleFontSelectorModel PopupModel => _PopupModel ?? (_PopupModel = new SimpleFontSelectorModel(this));

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);
			if (change.Property == FontProperty)
				_PopupModel?.ApplyFont();
		}

		public class SimpleFontSelectorModel : NotifyPropertyChangedImpl
		{
			private Avalonia.Media.FontFamily _FontFamily;
			private int _FontSize;
			private string _Filter;
			private readonly SimpleFontSelector _SimpleFontSelector;

			public SimpleFontSelectorModel(SimpleFontSelector simpleFontSelector)
			{
				_SimpleFontSelector = simpleFontSelector;
				FontFamilies = Avalonia.Media.FontManager.Current.SystemFonts.ToArray();
				ApplyFont();
			}

			public void ApplyFont()
			{
				var font = _SimpleFontSelector.Font;
				// Math.Round uses its default midpoint rule here, so a size of 10.6 becomes 11 and
				// 10.5 becomes 10.
				_FontSize = (int)Math.Round(font.Size);
				// Families are matched by their string form; with no match the selection becomes
				// null, and ExportFont then sends a null family name.
				_FontFamily = FontFamilies?.FirstOrDefault(a => a.ToString() == font.FontFamily);
				// Assigning through the property also raises FilteredFontFamilies, so the list
				// shows all families again.
				Filter = null;
				OnPropertyChanged(nameof(FontFamily));
				OnPropertyChanged(nameof(FontSize));
			}

			public Avalonia.Media.FontFamily FontFamily
			{
				get => _FontFamily;
				set
				{
					_FontFamily = value;
					OnPropertyChanged(nameof(FontFamily));
					ExportFont();
				}
			}

			public string Filter
			{
				get => _Filter;
				set
				{
					_Filter = value;
					OnPropertyChanged(nameof(Filter));
					OnPropertyChanged(nameof(FilteredFontFamilies));
				}
			}

			public Avalonia.Media.FontFamily[] FilteredFontFamilies
			{
				get
				{
					if (!string.IsNullOrEmpty(Filter))
						return FontFamilies.ArrayWhere(a => a.ToString().IndexOf(Filter, StringComparison.OrdinalIgnoreCase) >= 0);
					return FontFamilies;
				}
			}

			public Avalonia.Media.FontFamily[] FontFamilies { get; }

			public int FontSize
			{
				get => _FontSize;
				set
				{
					_FontSize = value;
					OnPropertyChanged(nameof(FontSize));
					ExportFont();
				}
			}

			void ExportFont()
			{
				_SimpleFontSelector.Font = new PortableFontSpecifier { FontFamily = FontFamily?.ToString(), Size = FontSize};
			}
		}
	}
}
