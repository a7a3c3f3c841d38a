/*
 * Shows a per-file AI edit button and, through the nested model, decides which edit commands it
 * offers. The model creates and owns the control and subscribes to the engine's session events.
 * Each of those events, and each error-presence report from a background thread, re-runs
 * UpdateStatus, which picks the command list and the default from two facts: whether a session is
 * active and whether the file has errors. A direct click runs the default command, and picking a
 * drop-down entry runs that one. Dispose must be called to unhook the engine events.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using ObroVex.CodeEditing.StructuredEditing;
using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.SemanticOutline;

namespace ObroVex.GUI.CodeAnnotations
{
    public partial class AIEditButton : UserControl
    {
        /// <summary>
        /// ModelImpl's constructor creates the control and passes itself here, so each model holds
        /// exactly one control.
        /// </summary>
        public AIEditButton(ModelImpl model)
        {
            Model = model;
            InitializeComponent();
        }

        public ModelImpl Model { get; }

        /// <summary>
        /// Runs whatever UpdateStatus last chose as the default, so the same click either starts a
        /// session or adds this file to the current one.
        /// </summary>
        private void EditWithAI_DirectClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Model.DoRunCommand(Model.DefaultEditCommand);
        }

        public class ModelImpl : NotifyPropertyChangedImpl, IAIEditButtonModel, IDisposable
        {
            /// <summary>
            /// StartRegularEdit and StartErrorFixing are offered only while no session is active.
            /// AddEntireFile and AddErrorsFromFile are offered only while one is.
            /// </summary>
            public enum EditCommand
            {
                StartRegularEdit,
                StartErrorFixing,
                AddEntireFile,
                AddErrorsFromFile,
            }

            private readonly AIEditButton _Control;
            private readonly AIAssistantEngine _Engine;
            private readonly DocumentPath _DocumentPath;
            /// <summary>
            /// Written by UpdateErrorPresenceFromBackgroundThread and read by UpdateStatus, which
            /// runs through the engine's invoker.
            /// </summary>
            private bool _HasErrors;
            private EditCommand[] _AvailableEditCommands;

            public EditCommand[] AvailableEditCommands
            {
                get => _AvailableEditCommands;
                set
                {
                    _AvailableEditCommands = value;
                    OnPropertyChanged();
                }
            }

            private bool _IsDropDownOpen;

            public bool IsDropDownOpen
            {
                get => _IsDropDownOpen;
                set
                {
                    _IsDropDownOpen = value;
                    OnPropertyChanged();
                    if (value)
                        SelectedEditCommand = null;
                }
            }

            private EditCommand _DefaultEditCommand;

            public EditCommand DefaultEditCommand
            {
                get => _DefaultEditCommand;
                set
                {
                    _DefaultEditCommand = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Works as a write-only trigger: the getter always returns null, so no item stays
            /// selected. A non-null value first closes the drop-down and then runs that command.
            /// </summary>
            public EditCommand? SelectedEditCommand
            {
                get => null;
                set
                {
                    if (value.HasValue)
                    {
                        IsDropDownOpen = false;
                        DoRunCommand(value.Value);
                    }
                }
            }

            internal void DoRunCommand(EditCommand command)
            {
                try
                {
                    // Null when there is no active session or when it is not a
                    // StructuredCodingSessionManager. In that case the null-conditional chains
                    // below make both add commands do nothing.
                    var activeSession = _Engine.ActiveSession as StructuredCodingSessionManager;
                    switch (command)
                    {
                        case EditCommand.StartRegularEdit:
                            // A null context starts a plain editing session with no preselected
                            // diagnostic.
                            DoBeginEditingWithAI(null);
                            break;
                        case EditCommand.StartErrorFixing:
                            var bc = new BackgroundCheckContext.ErrorFixingContext();
                            // StartErrorFixing is offered only while no session is active, so this
                            // button's file is passed here. The first actionable error set
                            // is used, or null if there is none.
                            bc.Diagnostic = _Engine.DiagnosticDisplayManager.GetActionableErrorSets(new() { IgnoreLineFilter = true }, _DocumentPath).FirstOrDefault();
                            DoBeginEditingWithAI(bc);
                            break;
                        case EditCommand.AddEntireFile:
                            // The cast on null selects the constructor overload that takes a
                            // RootedSemanticOutlineNode. The file is quoted in brief mode.
                            activeSession?.CurrentBlockSession?.RequestContext.AddFileChunk(new(_DocumentPath, (RootedSemanticOutlineNode)null), new ReferencedNodeQuotingMode.Brief());
                            break;
                        case EditCommand.AddErrorsFromFile:
                            // The file-based selector is given an array holding only this button's
                            // document, so only its diagnostics are added.
                            activeSession?.CurrentBlockSession?.RequestContext.AddDiagnostics(false, null, new DiagnosticSelector.FileBased(new DocumentPath[] { _DocumentPath }));
                            break;
                    }
                }
                catch (Exception ex)
                {
                    _Engine.GlobalOutputWindowManager.Logger.Error(ex);
                }
            }

            public ModelImpl(AIAssistantEngine engine, DocumentPath documentPath)
            {
                // The control is created before the events are hooked. The final UpdateStatus call
                // fills the command list and default, so the button is usable before any engine
                // event fires.
                _Control = new AIEditButton(this);
                _Engine = engine;
                _DocumentPath = documentPath;
                _Engine.ActiveSessionChanged += _Engine_ActiveSessionChanged;
                _Engine.SessionStatusChanged += _Engine_SessionStatusChanged;
                UpdateStatus();
            }

            private void _Engine_SessionStatusChanged(object sender, EventArgs e)
            {
                UpdateStatus();
            }

            private void _Engine_ActiveSessionChanged(object sender, EventArgs e)
            {
                UpdateStatus();
            }

            /// <summary>
            /// For example, with an active session and errors, the result is AddEntireFile and
            /// AddErrorsFromFile, with AddErrorsFromFile as the default. With no session and no
            /// errors, only StartRegularEdit is offered. Every call assigns both properties, so
            /// PropertyChanged is raised even when nothing changed.
            /// </summary>
            private void UpdateStatus()
            {
                if (_Engine.ActiveSession != null)
                {
                    if (_HasErrors)
                    {
                        AvailableEditCommands = new EditCommand[] { EditCommand.AddEntireFile, EditCommand.AddErrorsFromFile };
                        DefaultEditCommand = EditCommand.AddErrorsFromFile;
                    }
                    else
                    {
                        AvailableEditCommands = new EditCommand[] { EditCommand.AddEntireFile };
                        DefaultEditCommand = EditCommand.AddEntireFile;
                    }
                }
                else
                {
                    if (_HasErrors)
                    {
                        AvailableEditCommands = new EditCommand[] { EditCommand.StartRegularEdit, EditCommand.StartErrorFixing };
                        DefaultEditCommand = EditCommand.StartErrorFixing;
                    }
                    else
                    {
                        AvailableEditCommands = new EditCommand[] { EditCommand.StartRegularEdit };
                        DefaultEditCommand = EditCommand.StartRegularEdit;
                    }
                }
            }

            public object VisualElement => _Control;

            /// <summary>
            /// The flag is stored immediately, but the recompute and its change notifications are
            /// handed to the engine's SafeInvoker instead of running on the calling thread.
            /// </summary>
            public void UpdateErrorPresenceFromBackgroundThread(bool hasErrors)
            {
                _HasErrors = hasErrors;
                _Engine.SafeInvoker.SafeBeginInvoke(UpdateStatus);
            }

            /// <summary>
            /// Without this, the engine's events keep delegates to this model, and through it the
            /// control, referenced after the button is gone.
            /// </summary>
            public void Dispose()
            {
                _Engine.ActiveSessionChanged -= _Engine_ActiveSessionChanged;
                _Engine.SessionStatusChanged -= _Engine_SessionStatusChanged;
            }

            /// <summary>
            /// Builds a structured editing context from the diagnostic display manager, passing
            /// null first and the optional error-fixing context second. Errors are logged, as in
            /// DoRunCommand.
            /// </summary>
            internal void DoBeginEditingWithAI(BackgroundCheckContext initialDiagnostic)
            {
                try
                {
                    _Engine.BeginEditing(_Engine.DiagnosticDisplayManager.CreateStructuredEditingContext(null, initialDiagnostic));
                }
                catch (Exception ex)
                {
                    _Engine.GlobalOutputWindowManager.Logger.Error(ex);
                }
            }
        }
    }
}
