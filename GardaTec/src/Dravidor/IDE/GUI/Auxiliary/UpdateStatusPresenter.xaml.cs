/*
 * Shows an update prompt and turns button clicks into calls on it. The host sets the Prompt
 * dependency property, and OnPropertyChanged copies each new value into the nested Model, whose
 * own Prompt raises a change notification. Each click handler reads the dependency property and
 * casts it to the prompt interface that offers its action. A handler does nothing when the cast
 * yields null, and any exception is passed to ReportException instead of leaving the event.
 */
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Services;
using Dravidor.IDE.Framework.Auxiliary;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Dravidor.IDE.GUI.Auxiliary
{
    /// <summary>
    /// Interaction logic for UpdateStatusPresenter.xaml
    /// </summary>
    public partial class UpdateStatusPresenter : UserControl
    {
        /// <summary>
        /// Created once per control and never replaced, so anything bound to Model keeps the same
        /// instance across prompt changes.
        /// </summary>
        public ModelImpl Model { get; } = new ModelImpl();
        public UpdateStatusPresenter()
        {
            InitializeComponent();
        }

        public partial class ModelImpl : NotifyPropertyChangedImpl
        {
            IUpdatePrompt _Prompt;

            public IUpdatePrompt Prompt
            {
                get => _Prompt;
                // Private, so only UpdatePrompt changes it; every assignment calls
                // OnPropertyChanged, with no check for an equal value.
                private set
                {
                    _Prompt = value;
                    OnPropertyChanged(nameof(Prompt));
                }
            }

            public void UpdatePrompt(IUpdatePrompt prompt)
            {
                Prompt = prompt;
            }
        }

        public IUpdatePrompt Prompt
        {
            get => (IUpdatePrompt)GetValue(PromptProperty);
            set => SetValue(PromptProperty, value);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Only Prompt changes are forwarded; clearing the property reaches the model as null
            // through the as cast.
            if (PromptProperty.Equals(e.Property))
                Model.UpdatePrompt(e.NewValue as IUpdatePrompt);
        }

        /// <summary>
        /// Registered without metadata, so the default is null and changes are observed only
        /// through the OnPropertyChanged override.
        /// </summary>
        public static readonly DependencyProperty PromptProperty = DependencyProperty.Register(nameof(Prompt), typeof(IUpdatePrompt), typeof(UpdateStatusPresenter));

        private void Install_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                (Prompt as IUpdateReadyPrompt)?.Download();
            }
            catch (Exception ex) { this.ReportException(ex); }
        }

        private void SkipVersion_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                (Prompt as IUpdateReadyPrompt)?.SkipVersion();
            }
            catch (Exception ex) { this.ReportException(ex); }
        }

        private void RemindLater_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                (Prompt as IUpdateReadyPrompt)?.Snooze();
            }
            catch (Exception ex) { this.ReportException(ex); }
        }

        private void ResetStatus_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Dismiss is called on whatever prompt is set, so no cast to a narrower interface
                // is needed here.
                Prompt?.Dismiss();
            }
            catch (Exception ex) { this.ReportException(ex); }
        }

        private void RunInParallel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                (Prompt as IUpdateInstalledPrompt)?.Run(false);
            }
            catch (Exception ex) { this.ReportException(ex); }
        }

        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var prompt = Prompt as IManualUpdateDownloadedPrompt;
                // Uses IDE as the product name when there is no entry assembly.
                var productName = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "IDE";
                string ext = "";
                // Only on Windows does the name get .exe and the dialog a Programs filter; with
                // product IDE and version 2.0 the suggested name is IDE-2.0.exe, elsewhere
                // IDE-2.0.
                if (OperatingSystem.IsWindows())
                    ext = ".exe";
                string path = WpfCommonDialogs.SelectFile(new FileDialogOptions { DialogType = FileDialogType.Save, Title = $"Save {productName} update", Filter = ext == "" ? null : "Programs|*" + ext }, productName + "-" + prompt.Version + ext);
                // Copies only when the dialog returned a path; File.Copy without overwrite throws
                // if the target exists, and ReportException then handles it.
                if (path != null)
                    System.IO.File.Copy(prompt.ExecutablePath, path);
            }
            catch (Exception ex) { this.ReportException(ex); }
        }

        /// <summary>
        /// Makes the same call as RunInParallel_Click, but passes true instead of false.
        /// </summary>
        private void ExitAndRun_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                (Prompt as IUpdateInstalledPrompt)?.Run(true);
            }
            catch (Exception ex) { this.ReportException(ex); }
        }

        /// <summary>
        /// This handler calls Launch on an IUpdateLaunchedPrompt.
        /// </summary>
        private void UpdateShortcuts_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                (Prompt as IUpdateLaunchedPrompt)?.Launch();
            }
            catch (Exception ex) { this.ReportException(ex); }
        }
    }
}
