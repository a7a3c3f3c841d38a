/*
 * Status bar whose Controller, a StatusBarModel, is refreshed through a UiTimer created in the
 * constructor. Its background follows a StatusBarTheme subscription that exists only while the
 * Controller holds a StatusBarModel. Failures in the timed refresh are swallowed, and failures
 * from a link click go to an ErrorReporter3 owned by the control.
 */
using Dravidor.GUI.Portable.Abstractions;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.IDE.GUI.Root
{
    /// <summary>
    /// Interaktionslogik für MainWindowStatusBar.xaml
    /// </summary>
    public partial class MainWindowStatusBar : UserControl
    {
        StatusBarTheme _Theme;
        int _ThemeGeneration;
        ErrorReporter3 _Service;
        UiTimer _Timer;
        IDisposable _ThemeHandle;

        public MainWindowStatusBar()
        {
            // A default theme is created before InitializeComponent, so ApplyTheme has a
            // background to use before any monitored theme arrives.
            _Theme = new StatusBarTheme();
            InitializeComponent();
            ApplyTheme();
            _Service = new ErrorReporter3(this);

            _Timer = new UiTimer(this, 500, UpdateStatus);
        }

        private void UpdateStatus()
        {
            try
            {
                // Exceptions are discarded so that a failing refresh cannot surface from the timer
                // callback.
                Controller?.RefreshStatus();
            }
            catch
            {
            }
        }

        public StatusBarModel Controller
        {
            get { return (StatusBarModel)GetValue(ControllerProperty); }
            set { SetValue(ControllerProperty, value); }
        }


        public static readonly DependencyProperty ControllerProperty =
            DependencyProperty.Register("Controller", typeof(StatusBarModel), typeof(MainWindowStatusBar));

        protected override Size MeasureOverride(Size constraint)
        {
            var size = base.MeasureOverride(constraint);
            // Rounding keeps the bar on whole units. Math.Round rounds halves to even, so 120.5 x
            // 22.6 becomes 120 x 23.
            return new Size(Math.Round(size.Width), Math.Round(size.Height));
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == ControllerProperty)
            {
                // The previous subscription is always disposed first, so at most one theme handler
                // is active. A null Controller leaves none active and keeps the last background.
                DisposeHelper.Dispose(ref _ThemeHandle);
                if (e.NewValue is StatusBarModel)
                    _ThemeHandle = this.MonitorTheme<StatusBarTheme>(theme =>
                    {
                        _Theme = theme;
                        _ThemeGeneration++;
                        ApplyTheme();
                    });
            }
        }

        private void ApplyTheme()
        {
            Background = _Theme.Background;
        }

        private void LinkClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                Controller.LinkClicked();
            }
            catch (Exception ex)
            {
                _Service?.ReportException(ex);
            }
        }
    }
}
