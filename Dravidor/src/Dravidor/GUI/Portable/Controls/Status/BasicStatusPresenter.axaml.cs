using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Dravidor.Core;
using Dravidor.Core.Tools;

namespace Dravidor.GUI.Portable.Controls.Status
{
    /// <summary>
    /// Shows a StatusReport on one line: an icon for its kind (or, for an operation in progress, a
    /// progress bar), its text, and its details as a tooltip. An error is shown as red text
    /// unless ShowProgressAsIcon asks for the compact form, which shows every status as an icon
    /// and a text. While an operation is in progress, ShowCancelButtonForStatus adds a button that
    /// raises CancelClicked. A null status shows nothing.
    /// </summary>
    public partial class BasicStatusPresenter : UserControl
    {
        public static readonly StyledProperty<StatusReport?> StatusProperty =
            AvaloniaProperty.Register<BasicStatusPresenter, StatusReport?>(nameof(Status));

        public static readonly StyledProperty<bool> ShowProgressAsIconProperty =
            AvaloniaProperty.Register<BasicStatusPresenter, bool>(nameof(ShowProgressAsIcon));

        public static readonly StyledProperty<bool> ShowCancelButtonForStatusProperty =
            AvaloniaProperty.Register<BasicStatusPresenter, bool>(nameof(ShowCancelButtonForStatus));

        public BasicStatusPresenter()
        {
            InitializeComponent();
            UpdateParts();
        }

        public StatusReport? Status
        {
            get => GetValue(StatusProperty);
            set => SetValue(StatusProperty, value);
        }

        public bool ShowProgressAsIcon
        {
            get => GetValue(ShowProgressAsIconProperty);
            set => SetValue(ShowProgressAsIconProperty, value);
        }

        public bool ShowCancelButtonForStatus
        {
            get => GetValue(ShowCancelButtonForStatusProperty);
            set => SetValue(ShowCancelButtonForStatusProperty, value);
        }

        public event EventHandler? CancelClicked;

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == StatusProperty || change.Property == ShowProgressAsIconProperty || change.Property == ShowCancelButtonForStatusProperty)
                UpdateParts();
        }

        private static bool IsInProgress(StatusReportType type) => type == StatusReportType.InProgress || type == StatusReportType.InfoProgress;

        private static string? IconFor(StatusReportType type)
        {
            switch (type)
            {
                case StatusReportType.InProgress:
                case StatusReportType.InfoProgress:
                    return "running.png";
                case StatusReportType.Success:
                    return "success.png";
                case StatusReportType.Warning:
                case StatusReportType.InfoWarning:
                    return "warning.png";
                case StatusReportType.Error:
                    return "failed.png";
                case StatusReportType.NotSupported:
                    return "skipped.png";
                case StatusReportType.Info:
                case StatusReportType.Action:
                    return "info.png";
                default:
                    return null;
            }
        }

        private void UpdateParts()
        {
            if (text == null)
                return;
            var status = Status;
            var type = status?.GetReportType() ?? StatusReportType.Undefined;
            bool inProgress = status != null && IsInProgress(type);

            var iconName = status == null ? null : IconFor(type);
            icon.Source = iconName == null ? null : new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri("avares://DravidorPortableGUI/Icons/16x16/Status/" + iconName)));
            // In progress, the bar takes the icon's place unless the compact form is asked for.
            icon.IsVisible = iconName != null && (!inProgress || ShowProgressAsIcon);
            progress.IsVisible = inProgress && !ShowProgressAsIcon;
            if (status != null)
            {
                progress.IsIndeterminate = status.IsIndeterminate;
                progress.Value = status.IsIndeterminate ? 0 : status.Progress;
            }

            text.Text = status == null ? null : (inProgress && ShowProgressAsIcon ? status.ToDisplayText() : status.Text);
            errorText.Text = status?.ToDisplayText();
            cancelButton.IsVisible = inProgress && ShowCancelButtonForStatus;
            ToolTip.SetTip(this, status != null && status.HasDetails ? status.Details : null);
        }

        private void Cancel_Click(object? sender, RoutedEventArgs e)
        {
            CancelClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
