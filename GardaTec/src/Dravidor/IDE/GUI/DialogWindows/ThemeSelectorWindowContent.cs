/*
 * Lets the user preselect a theme and choose the GUI, header and code fonts, or close the dialog
 * to edit the preselected theme. ModelImpl resets the preselection and loads the fonts with
 * fromCurrent true when it is built, and ConfigureWindowAndCreateControl creates this view over
 * it. When the dialog closes, CompleteOrThrow applies the theme with the chosen fonts. It returns
 * the theme to edit only if the dialog was closed through EditSelectedTheme, otherwise null.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dravidor.Core.Settings;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Theming;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Controls.Basic;

namespace Dravidor.IDE.GUI.DialogWindows
{
	public partial class ThemeSelectorWindowContent : UserControl
	{
		ThemeSelectorWindowContent(ErrorReporter2 service, ModelImpl model)
		{
			Model = model;
			_Service = service;
			InitializeComponent();
		}

		public ModelImpl Model { get; }
		readonly ErrorReporter2 _Service;

		/// <summary>
		/// Exceptions go to AppHost.ReportException instead of escaping the click handler.
		/// </summary>
		private void EditSelectedTheme_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.EditSelectedTheme();
			}
			catch (Exception ex)
			{
				AppHost.ReportException(this, ex);
			}
		}

		private void ResetFonts_Click(object sender, RoutedEventArgs e)
		{
			// Reloads the three fonts with fromCurrent false, unlike the constructor, which passes
			// true.
			Model.ResetFonts(false);
		}

		public partial class ModelImpl : NotifyPropertyChangedImpl, IDialogModel<ThemeManager.ITheme>, IDialogModel2
		{
			public ThemeManager ThemeSelector => _IDE.themeManager;

			public PortableFontSpecifier GUIFont { get => _GUIFont; set { _GUIFont = value; OnPropertyChanged(nameof(GUIFont)); } }
			public PortableFontSpecifier HeaderFont { get => _HeaderFont; set { _HeaderFont = value; OnPropertyChanged(nameof(HeaderFont)); } }
			public event EventHandler<DialogCloseArgs> RequestClose;
			public PortableFontSpecifier CodeFont { get => _CodeFont; set { _CodeFont = value; OnPropertyChanged(nameof(CodeFont)); } }

			readonly MainController _IDE;
			PortableFontSpecifier _GUIFont, _HeaderFont, _CodeFont;
			ThemeManager.ITheme _ThemeToEdit;

			public ModelImpl(MainController service)
			{
				_IDE = service;
				ThemeSelector.ResetPreselectedTheme();
				ResetFonts(true);
			}

			public void ResetFonts(bool fromCurrent)
			{
				var fonts = ThemeSelector.LoadFonts(fromCurrent);
				GUIFont = fonts.Control;
				HeaderFont = fonts.Header;
				CodeFont = fonts.Code;
			}

			/// <summary>
			/// The preselection and fonts are applied whatever button closed the dialog. Only an
			/// EditThemeModel as the close info returns the theme.
			/// </summary>
			public ThemeManager.ITheme CompleteOrThrow(DialogCloseArgs e)
			{
				ApplyPreselection();
				if (e.Info is EditThemeModel)
					return _ThemeToEdit;
				else
					return null;
			}

			void ApplyPreselection()
			{
				ThemeSelector.ApplyTheme(new FontSet { Code = CodeFont, Header = HeaderFont, Control = GUIFont });
			}

			public UserControl ConfigureWindowAndCreateControl(ErrorReporter2 host, ModalContentWindow window, BottomButtonBar buttonBar)
			{
				return new ThemeSelectorWindowContent(host, this);
			}

			/// <summary>
			/// The theme is recorded before the close is requested, so CompleteOrThrow can return
			/// it.
			/// </summary>
			internal void EditSelectedTheme()
			{
				_ThemeToEdit = ThemeSelector.PreselectedTheme;
				RequestClose?.Invoke(this, new DialogCloseArgs(CommonBarButton.None, new EditThemeModel(), 0));
			}

			/// <summary>
			/// A button with no text that only marks the close as an edit request; CompleteOrThrow
			/// checks for it by type.
			/// </summary>
			class EditThemeModel : IDialogButton
			{
				public string Text => null;
				public bool IsDefault => false;
				public bool IsCancel => false;
			}
		}
	}
}
