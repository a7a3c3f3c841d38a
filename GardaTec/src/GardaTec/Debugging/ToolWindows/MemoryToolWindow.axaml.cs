/*
 * Provides a memory viewer: an Avalonia user control paired with a nested model that owns a hex
 * display controller over the debugger's memory. The model builds the control in its constructor
 * and passes itself in, so each holds the other. The control's handlers send Enter in a text box
 * and the reload click to the model, and route any exception to the UI thread handler. Address
 * text is either parsed as a number or evaluated by the debugger, and both paths end by navigating
 * the hex document and focusing its editor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Dravidor;
using Dravidor.GUI.Portable.Abstractions;
using System;

namespace GardaTec.Debugging.ToolWindows
{
    public partial class MemoryToolWindow : UserControl
    {
        public MemoryToolWindow(ModelImpl viewModel)
        {
            this.Model = viewModel;
            InitializeComponent();
        }

        public ModelImpl Model { get; }
        void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter)
                {
                    // The error filtering service is looked up with throwIfMissed set to false,
                    // and GoToAddress uses it only when an evaluated expression yields no address.
                    Model.GoToAddress(((Control)this).GetRequiredAvaloniaService<IErrorFilteringService>(throwIfMissed: false));
                }
            }
            catch (Exception ex)
            {
                UIThreadExceptionHandler.ProcessUserEventExceptionOnUIThread(this, ex);
            }
        }
        void Reload_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.ReloadContents();
            }
            catch (Exception ex)
            {
                UIThreadExceptionHandler.ProcessUserEventExceptionOnUIThread(this, ex);
            }
        }

        /// <summary>
        /// Selecting the whole text on focus lets a newly typed address replace the old one instead
        /// of being appended to it.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox)?.SelectAll();
        }

        public class ModelImpl : ToolWindowModel, ITitleProvider, IToolWindowContent, IDisposable
        {
            readonly MemoryToolWindow _Control;
            public MemoryHexDisplayController Controller { get; }

            readonly BatchDebugOperationsController _Debugger;
            readonly MemoryHexDocument _InnerDocument;
            /// <summary>
            /// The hex controller is built from the parent's memory image source, the wrapped
            /// debugger, the memory preferences service and the toast window, and the model keeps
            /// its document for reloads.
            /// </summary>
            public ModelImpl(DebugWindowController debugWindow, IViewHost viewHost, IGUIPolicyService parent) : base(viewHost.CreateNamedHost("MemoryToolWindow"))
            {
                _Control = new MemoryToolWindow(this);
                _Debugger = debugWindow.DebuggerController.WrappedDebugger;

                var optionsService = ((IApplicationModelWithServices)debugWindow.DebuggerController.AbstractModel).GetPreferencesService<DebuggerMemoryPreferences>();
                Controller = new MemoryHexDisplayController(parent.MemoryImageSource, _Debugger, optionsService, debugWindow.ToastNotificationWindow, null);
                _InnerDocument = Controller.HexDocument;
                // Data capture runs only while the control is visible, and the document reloads
                // each time it becomes visible again, so memory changed while the window was
                // hidden is shown afresh.
                PortableSimpleControl.MonitorVisibility(_Control, v =>
                {
                    _InnerDocument.EnableDataCapturing = v;
                    if (v)
                        _InnerDocument.ReloadContents();
                });
            }
            /// <summary>
            /// The setter raises the change notification on every assignment, even when the value
            /// is unchanged.
            /// </summary>
            public string AddressText { get => _AddressText; set { _AddressText = value; RaisePropertyChanged(nameof(AddressText)); } }

            public string Name => "Memory";

            public object Icon => null;

            public object Control => _Control;

            public event System.EventHandler TitleChanged;
            public event System.EventHandler RequestActivation;
            public event System.EventHandler RequestClose;
            string _AddressText;
            public void OnFocusStateChanged(FocusStateKind kind)
            {

            }

            public void ReloadContents()
            {
                _InnerDocument.ReloadContents();
            }

            /// <summary>
            /// Null or empty text does nothing. Text that parses as an unsigned 64-bit number
            /// navigates at once. Any other text is sent to the debugger as an expression, and
            /// navigation waits for the evaluation to finish.
            /// </summary>
            internal void GoToAddress(IErrorFilteringService errorFilteringService)
            {
                var service = errorFilteringService;
                var addr = AddressText;
                if (string.IsNullOrEmpty(addr))
                    return;
                if (addr.Uint64TryParseGeneric() is ulong x1)
                {
                    GoToResolvedAddress(x1);
                    return;
                }
                else
                {
                    var task = _Debugger.EvaluateExpression(new MIExpression.Evaluated(addr));
                    // If the result is null or gives no address, the task goes to the error
                    // filtering service with a message naming the text. That text was read when
                    // the call began, so later edits do not change it.
                    task.Then(e =>
                    {
                        if (e?.GetAddress() is ulong x)
                        {
                            GoToResolvedAddress(x);
                            return;
                        }
                        else
                            service.RunAndFilterErrors(task, "Failed to resolve " + addr);
                    });
                    return;
                }
            }
            private void GoToResolvedAddress(ulong x)
            {
                Controller.HexDocument.Navigate(new HexGotoPositionCommand.AbsoluteAddress(x));
                // Focus moves from the address box to the hex editor's text area, so keyboard
                // input goes to the memory view after a jump.
                _Control.editor.FocusOnTextArea();
            }
            public override void Dispose()
            {
                base.Dispose();
                Controller.Dispose();
            }

            /// <summary>
            /// The length and locale arguments are ignored; only the start address decides where
            /// the view goes.
            /// </summary>
            public void GoToAddress(ulong address, long length, string locale)
            {
                GoToResolvedAddress(address);
            }
        }
    }
}
