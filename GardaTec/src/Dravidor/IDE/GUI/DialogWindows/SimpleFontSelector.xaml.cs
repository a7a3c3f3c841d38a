/*
 * A control with a two-way Font dependency property and a lazily created model that edits the
 * font's family and size. When Font changes, the model reloads its values through ApplyFont. When
 * the user sets FontFamily or FontSize on the model, ExportFont writes a new specifier back to
 * Font.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Theming;

namespace Dravidor.IDE.GUI.DialogWindows
{
	public partial class SimpleFontSelector : UserControl
	{
		static SimpleFontSelector()
		{
			FontProperty = DependencyPropertyBuilder<PortableFontSpecifier>.Register<SimpleFontSelector>("Font", default(PortableFontSpecifier), PropertyFlags.BindsTwoWayByDefault);
		}

		public SimpleFontSelector()
		{
			InitializeComponent();
		}
		public PortableFontSpecifier Font
		{
			get => FontProperty.GetValue(this);
			set => FontProperty.SetValue(this, value);
		}

		/// <summary>
		/// Created on first access; until then Font changes are not pushed anywhere because of the
		/// null check below.
		/// </summary>
		public SimpleFontSelectorModel PopupModel => _PopupModel ?? (_PopupModel = new SimpleFontSelectorModel(this));

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (((PropertyChangeFilter)FontProperty).IsSameProperty(e.Property))
				_PopupModel?.ApplyFont();
		}

		public partial class SimpleFontSelectorModel : NotifyPropertyChangedImpl
		{
			public SimpleFontSelectorModel(SimpleFontSelector host)
			{
				_SimpleFontSelector = host;
				FontFamilies = Fonts.SystemFontFamilies.ToArray();
				ApplyFont();
			}

			public void ApplyFont()
			{
				var specifier = _SimpleFontSelector.Font;
				// Backing fields are written directly so that reloading does not call ExportFont
				// and write Font back again.
				_FontSize = specifier.Size;
				// Matched by exact name text; a name with no match leaves FontFamily null.
				_FontFamily = FontFamilies?.FirstOrDefault(f => f.ToString() == specifier.FontFamily);
				Filter = null;
				OnPropertyChanged(nameof(FontFamily));
				OnPropertyChanged(nameof(FontSize));
			}

			public FontFamily FontFamily { get => _FontFamily; set { _FontFamily = value; OnPropertyChanged(nameof(FontFamily)); ExportFont(); } }
			public string Filter { get => _Filter; set { _Filter = value; OnPropertyChanged(nameof(Filter)); OnPropertyChanged(nameof(FilteredFontFamilies)); } }

			public FontFamily[] FilteredFontFamilies
			{
				get
				{
					if (!string.IsNullOrEmpty(Filter))
						return FontFamilies.ArrayWhere(f => f.ToString().IndexOf(Filter, StringComparison.OrdinalIgnoreCase) >= 0);
					else
						return FontFamilies;
				}
			}

			public FontFamily[] FontFamilies { get; }

			public int FontSize { get => _FontSize; set { _FontSize = value; OnPropertyChanged(nameof(FontSize)); ExportFont(); } }

			private void ExportFont()
			{
				// A null FontFamily is exported as a null family name.
				_SimpleFontSelector.Font = new PortableFontSpecifier { FontFamily = FontFamily?.ToString(), Size = FontSize };
			}
		}
	}
}
