/*
 * Runs a modal dialog for choosing a theme and three fonts. ModelImpl is built with the IDE
 * instance, reloads the themes and loads the default fonts, then creates this control in
 * ConfigureWindowAndCreateControl and hands itself over as the view's Model. The edit button makes
 * the model close the dialog through RequestClose with a marker button. CompleteOrThrow then
 * stores the fonts on the theme manager and returns the preselected theme only when that marker
 * caused the close.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Theming;
using System;

namespace Dravidor.IDE.GUI.DialogWindows
{
    public partial class ThemeSelectorWindowContent : UserControl
    {
        readonly ModalContentService _Service;

        /// <summary>
        /// The constructor is private, so only the nested ModelImpl creates this view. Model is
        /// assigned before InitializeComponent, so it is already set when the XAML loads.
        /// </summary>
        ThemeSelectorWindowContent(ModalContentService service, ModelImpl model)
        {
            Model = model;
            _Service = service;
            InitializeComponent();
        }
        public ModelImpl Model { get; }

        void EditSelectedTheme_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.EditSelectedTheme();
            }
            catch (Exception ex)
            {
                // A failure is shown in an error dialog owned by this control instead of escaping
                // the click handler.
                ModalContentService.ShowErrorDialog(this, ex);
                return;
            }
        }

        void ResetFonts_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the model's constructor, which passes true, this button passes false to
            // GetDefaultFonts.
            Model.ResetFonts(false);
        }

        public class ModelImpl : NotifyPropertyChangedImpl, IModalContentModel<ThemeManager.LoadedTheme>, INotificationsHandler
        {
            /// <summary>
            /// Marker passed as the custom button when closing for an edit. CompleteOrThrow
            /// recognizes it only by its type, so its text and flags carry no meaning.
            /// </summary>
            private class EditThemeModel : IChildDialogResult
            {
                public string Text => null;
                public bool IsDefault => false;
                public bool IsCancel => false;
            }
            #region Main Properties

            private readonly IDEInstance _IDE;
            public ThemeManager ThemeSelector
            {
                get
                {
                    return _IDE.ThemeManager;
                }
            }

            PortableFontSpecifier _GUIFont;
            public PortableFontSpecifier GUIFont
            {
                get { return _GUIFont; }
                set
                {
                    _GUIFont = value;
                    OnPropertyChanged(nameof(GUIFont));
                }
            }

            PortableFontSpecifier _HeaderFont;
            public PortableFontSpecifier HeaderFont
            {
                get { return _HeaderFont; }
                set
                {
                    _HeaderFont = value;
                    OnPropertyChanged(nameof(HeaderFont));
                }
            }

            public event EventHandler<ModalContentResult> RequestClose;

            PortableFontSpecifier _CodeFont;
            public PortableFontSpecifier CodeFont
            {
                get { return _CodeFont; }
                set
                {
                    _CodeFont = value;
                    OnPropertyChanged(nameof(CodeFont));
                }
            }


            #endregion
            public ModelImpl(IDEInstance ide)
            {
                _IDE = ide;
                // Themes are reloaded every time a model is built, before the default fonts are
                // read from the manager.
                ThemeSelector.ReloadThemes();
                ResetFonts(true);
            }

            public void ResetFonts(bool userDefaultTheme)
            {
                var defaults = ThemeSelector.GetDefaultFonts(userDefaultTheme);
                GUIFont = defaults.GUIFont;
                HeaderFont = defaults.HeaderFont;
                CodeFont = defaults.CodeFont;
            }

            public ThemeManager.LoadedTheme CompleteOrThrow(ModalContentResult result)
            {
                // The three fonts are handed to the theme manager for every close result, not just
                // the edit close.
                ApplyPreselection();
                // Any result whose custom button is not the marker, such as a plain OK or a
                // cancel, yields null.
                if (result.CustomButton is EditThemeModel)
                    return _ThemeToEdit;
                else
                    return null;
            }

            private void ApplyPreselection()
            {
                ThemeSelector.SetPreselectedFonts(new ThemeFontSet
                {
                    CodeFont = CodeFont,
                    HeaderFont = HeaderFont,
                    GUIFont = GUIFont,
                });
            }

            public UserControl ConfigureWindowAndCreateControl(ModalContentService service, ModalContentWindow window, BottomButtonBar commandBar)
            {
                return new ThemeSelectorWindowContent(service, this);
            }

            ThemeManager.LoadedTheme _ThemeToEdit;

            internal void EditSelectedTheme()
            {
                // The theme is captured before RequestClose fires, so CompleteOrThrow can return
                // it once the dialog completes.
                this._ThemeToEdit = ThemeSelector.PreselectedTheme;
                RequestClose?.Invoke(this, new ModalContentResult(CommonBarButton.Ok, new EditThemeModel(), 0));
            }
        }
    }
}
