using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Xml;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Metadata;
using Avalonia.Media.Imaging;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Basic;

namespace Dravidor.IDE.GUI.ToolWindows
{
    /// <summary>
    ///     A stub window, meant to show an error message when it is impossible to load a different window
    /// </summary>
    public class FailedDockableObjectStub : UserControl
    {
        /// <summary>
        ///     Model class presented to the user
        /// </summary>
        public IErrorPageModel Model { get; }

        /// <summary>
        ///     Creates a window with default system message
        /// </summary>
        public FailedDockableObjectStub(IErrorPageModel model)
        {
            Model = model;
            InitializeComponent();
        }

        private class SimpleExceptionModel : IErrorPageModel
        {
            private readonly Exception _Exception;

            public SimpleExceptionModel(Exception ex, ErrorsManager errorsManager)
            {
                _Exception = ex;
                ErrorDetails = errorsManager.Descriptions.GetExceptionInfo(ex, false);
            }

            public string ErrorTitle => _Exception?.Message ?? "Load failed";
            public string ErrorDetails { get; }
        }

        /// <summary>
        ///     Creates a window with default system message and a custom exception message
        /// </summary>
        public FailedDockableObjectStub(Exception ex, ErrorsManager errorsManager)
            : this(new SimpleExceptionModel(ex, errorsManager))
        {
        }

        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.2.0")]
        [ExcludeFromCodeCoverage]
        public void InitializeComponent([ConstantExpected] bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
#pragma warning restore 1591
        /// <summary>
        ///     Model class, implementing IDockableObjectModel
        /// </summary>
        public class ModelImpl : NotifyPropertyChangedImpl, IDockableObjectModel, IErrorPageModel
        {
            private readonly XmlElement _Definition;
            private Exception _Exception;

            public ModelImpl(string titleText, XmlElement definition, Exception ex, ErrorsManager errorsManager)
            {
                Control = new FailedDockableObjectStub(this);
                TabText = titleText;
                _Definition = definition;
                _Exception = ex;
                if (ex != null)
                    ErrorDetails = errorsManager.Descriptions.GetExceptionInfo(ex, false);
            }

            public string ErrorTitle => _Exception?.Message ?? "Load failed";
            public string ErrorDetails { get; }

            public object Control { get; }

            public object Tooltip => null;

            public XmlElement GetDefinition(KeyValueConfigurations globalConfig)
            {
                return _Definition;
            }

            public string TabText { get; }
            public Enum Icon { get; }

            public Enum StatusIcon => null;

            public void PopulateContextMenu(ContextMenu menu)
            {
            }

            public string LongNameForTitle { get; }

            public event ArgEventHandler<IDockableObjectModel, string> TabTextChanged;

            public bool CanClose()
            {
                return true;
            }

            public DocumentSpot Spot { get; set; }

            public void OnDockAction(DockActionDescriptor action)
            {
            }
        }

        /// <summary>
        ///     Model class, implementing IDocumentModel (to be shown in the central view area)
        /// </summary>
        public class DocumentModelImpl : ModelImpl, IDocumentModel, IDockableObjectModel
        {
            public DocumentModelImpl(string titleText, XmlElement definition, Exception ex, ErrorsManager errorsManager)
                : base(titleText, definition, ex, errorsManager)
            {
            }
        }
    }
}
