using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Immutable;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;

namespace Dravidor.IDE.GUI.DialogWindows
{
    public partial class AboutWindowContent : UserControl
    {
        readonly AppHost _Service;

        /// <summary>
        /// Private, so a view is only created by ModelImpl.ConfigureWindowAndCreateControl, which
        /// passes itself as the model.
        /// </summary>
        private AboutWindowContent(AppHost service, ModelImpl model)
        {
            Model = model;
            _Service = service;
            
            InitializeComponent();
            
            // Shifts flagPole 5 units up and 24 right from the position set in the markup; this
            // has to follow InitializeComponent, which creates flagPole and gives it its Canvas
            // position.
            Canvas.SetTop(flagPole, Canvas.GetTop(flagPole) - 5);
            Canvas.SetLeft(flagPole, Canvas.GetLeft(flagPole) + 24);
        }
        
        public ModelImpl Model { get; }

        void ProductURL_Click(object o, RoutedEventArgs routedEventArgs)
        {
            // Any failure, including a null Summary when no template was set, goes to
            // AppHost.ReportException instead of leaving the click handler.
            try
            {
                Model.OpenProductURL();
            }
            catch(Exception ex)
            {
                AppHost.ReportException(this, ex);
            }
        }

        void CompareEditions_Click(object o, RoutedEventArgs routedEventArgs)
        {
            try
            {
                Model.OpenEditionsURL();
            }
            catch(Exception ex)
            {
                AppHost.ReportException(this, ex);
            }
        }

        #region Nested type: ModelImpl

        public class ModelImpl : NotifyPropertyChangedImpl, IDialogModel<bool>
        {
            public ModelImpl(MainController ide)
            {
                ProductName = ide.core.AppName;
                var version = ide.Owner.Version;
                VersionText =  $"version {version.Major}.{version.Minor} (build {version.Revision})";
                CopyrightLine = ide.Owner.GetCopyright();
                var model = ide.core.appSettings.Template;
                // Without a template, Summary and _Buttons stay null.
                if (model != null)
                {
                    Summary = model.GetAboutWindowSummary(new ServiceHost(ide.core));
                    // Each later change rebuilds Summary and raises PropertyChanged for bindings,
                    // but _Buttons keeps the entries of the first summary.
                    model.SummaryChanged += (_,_) =>
                                            {
                                                Summary = model.GetAboutWindowSummary(new ServiceHost(ide.core));
                                            };
                    _Buttons = Summary.Entries;
                }
            }

            public string ProductName { get; }
            public string VersionText { get; }
            
            AboutInfo _Summary;
            public AboutInfo Summary
            {
                get => _Summary;
                private set
                {
                    _Summary = value;
                    OnPropertyChanged(nameof(Summary));
                }
            }

            /// <summary>
            /// Adapts a summary entry to a bottom-bar button that is neither default nor cancel,
            /// keeping the entry so CompleteOrThrow can run its click.
            /// </summary>
            private class ButtonWrapper : IDialogButton
            {
                public readonly IClickableItem InnerButton;

                public ButtonWrapper(IClickableItem innerButton)
                {
                    InnerButton = innerButton;
                }

                public string Text => InnerButton.Text;
                public bool IsDefault => false;
                public bool IsCancel => false;
            }

            private class CloseButtonModel : IDialogButton
            {
                public string Text => "Close";
                public bool IsDefault => true;
                public bool IsCancel => true;
            }

            public string CopyrightLine { get; }

            /// <summary>
            /// A wrapped entry button runs its click action and then throws
            /// OperationCanceledException instead of returning a result; any other close, such as
            /// the Close button, returns true.
            /// </summary>
            public bool CompleteOrThrow(CloseArgs args)
            {
                if (args.Info is ButtonWrapper button)
                {
                    button.InnerButton.HandleClick();
                    throw new OperationCanceledException();
                }
                else
                    return true;
            }

            readonly IClickableItem[] _Buttons;
            public UserControl ConfigureWindowAndCreateControl(AppHost workbench, ModalContentWindow window, BottomButtonBar bottomButtonBar)
            {
                var bottomButtonModels = new List<IDialogButton>();
                foreach (var b in (_Buttons).EnsureNotNull())
                {
                    var buttonModel = new ButtonWrapper(b);
                    bottomButtonModels.Add(buttonModel);
                }

                // Close is added last, after the summary entries, and is the only button marked
                // default and cancel.
                bottomButtonModels.Add(new CloseButtonModel());
                bottomButtonBar.CreateCustomButtons(bottomButtonModels.ToArray());
                return new AboutWindowContent(workbench, this);
            }

            public void OpenProductURL()
            {
                AppHost.OpenPath(Summary.ProductURL);
            }

            public void OpenEditionsURL()
            {
                AppHost.OpenPath(Summary.ProductName);
            }
        }
        #endregion
        
    }
}
