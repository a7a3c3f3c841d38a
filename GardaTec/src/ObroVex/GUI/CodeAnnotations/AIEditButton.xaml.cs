/*
 * Provides a per-document button for starting or extending AI edits. ModelImpl creates its own
 * AIEditButton and subscribes to the engine's session and state events. Whenever those events fire
 * or the document's error flag changes, it recomputes which commands are offered and which one is
 * the default. A direct click runs the default command, and picking a drop-down entry runs that
 * entry through the SelectedEditCommand setter. Every command goes through DoRunCommand, which
 * either starts a new editing session or adds context to the active one; Dispose detaches the
 * engine handlers.
 */
using System;
using System.Linq;
using Dravidor.Core.Tools;
using System.Windows;
using System.Windows.Controls;
using DravidorDevTools.Documents;
using ObroVex.Session;

namespace ObroVex.GUI.CodeAnnotations
{
    /// <summary>
    /// Interaction logic for AIEditButton.xaml
    /// </summary>
    public partial class AIEditButton : UserControl
    {
        public AIEditButton(AIEditButton.ModelImpl model)
        {
            // Model is assigned before InitializeComponent so that anything the loaded markup
            // reads from Model is already set.
            this.Model = model;
            InitializeComponent();
        }

        public ModelImpl Model { get; }

        private void EditWithAI_DirectClick(object sender, EditButtonClickArgs e)
        {
            // A direct click skips the drop-down and runs whichever command UpdateStatus last
            // chose as the default.
            Model.DoRunCommand(Model.DefaultEditCommand);
        }

        public partial class ModelImpl: NotifyPropertyChangedImpl, IEditButtonModel, System.IDisposable
        {
            readonly AIEditButton _Control;
            readonly AIEditingEngine _Engine;
            readonly DocumentPath _DocumentPath;
            EditCommand[] _AvailableEditCommands;
            EditCommand _DefaultEditCommand;
            bool _IsDropDownOpen, _HasErrors;

            public EditCommand[] AvailableEditCommands { get => _AvailableEditCommands; set { _AvailableEditCommands = value; OnPropertyChanged(nameof(AvailableEditCommands)); } }

            public bool IsDropDownOpen
            {
                get => _IsDropDownOpen;
                set
                {
                    _IsDropDownOpen = value;
                    OnPropertyChanged(nameof(IsDropDownOpen));
                    // Opening the drop-down writes null to SelectedEditCommand; that setter
                    // ignores null, so this runs no command.
                    if(value)
                        SelectedEditCommand = null;
                }
            }

            public EditCommand DefaultEditCommand
            {
                get => _DefaultEditCommand;
                set
                {
                    _DefaultEditCommand = value;
                    OnPropertyChanged(nameof(DefaultEditCommand));
                }
            }

            public EditCommand? SelectedEditCommand
            {
                // Always reads as null so a bound list keeps no lasting selection; the property
                // only acts as a trigger for the setter below.
                get => null;
                set
                {
                    if (value != null)
                    {
                        // The drop-down is closed before the command runs, so it is already closed
                        // even if the command fails.
                        IsDropDownOpen = false;
                        DoRunCommand(value.Value);
                    }
                }
            }

            internal void DoRunCommand(EditCommand command)
            {
                try
                {
                    // Null when there is no active session or it is not an AiEditSession2; the two
                    // Add commands then do nothing because of the null-conditional calls.
                    var ceditor = _Engine.ActiveSession as AiEditSession2;
                    switch (command)
                    {
                        case EditCommand.StartRegularEdit:
                            DoBeginEditingWithAI(null);
                            break;
                        case EditCommand.StartErrorFixing:
                            // Uses the first actionable error set for this document, parse errors
                            // included; when none is found, SelectedErrorSet is null.
                            var scope = new ConfigurationState.ErrorFixingContext
                            {
                                SelectedErrorSet = _Engine.WorkspaceServices.GetActionableErrorSets(new ActionableErrorRequest() { IncludeParseErrors = true }, _DocumentPath).FirstOrDefault()
                            };
                            DoBeginEditingWithAI(scope);
                            break;
                        case EditCommand.AddEntireFile:
                            ceditor?.ChatPanel?.RequestContext.AddScopeFromReference(new DocumentContextItem(_DocumentPath, null), new DravidorDevTools.Parsing.SemanticOutline.ReferencedNodeQuotingMode.Brief());
                            break;
                        case EditCommand.AddErrorsFromFile:
                            ceditor?.ChatPanel?.RequestContext.RequestAnalysis(false, null, new SymbolLookup2.PathList(new[] { _DocumentPath }));
                            break;
                    }
                }
                catch (System.Exception ex)
                {
                    // Failures are reported to the IDE host rather than thrown back into the click
                    // or selection handler.
                    _Engine.IdeHost.Owner.ReportException(ex);
                }
            }

            public ModelImpl(AIEditingEngine engine, DocumentPath documentPath)
            {
                // The control only stores this model, so it can be built before the engine fields
                // below are assigned.
                _Control = new AIEditButton(this);

                _Engine = engine;
                _DocumentPath = documentPath;
                _Engine.ActiveSessionChanged += _Engine_ActiveSessionChanged;            
                _Engine.StateChanged += _Engine_SessionStatusChanged;
                UpdateStatus();
            }

            private void _Engine_SessionStatusChanged(object sender, System.EventArgs e)
            {
                UpdateStatus();
            }

            private void _Engine_ActiveSessionChanged(object sender, System.EventArgs e)
            {
                UpdateStatus();
            }

            private void UpdateStatus()
            {
                // Example: with an active session and _HasErrors true, the list is AddEntireFile
                // and AddErrorsFromFile, and the default is AddErrorsFromFile. With no session and
                // no errors, only StartRegularEdit is offered. Both properties raise change
                // notifications on every call, even when the values are unchanged.
                if(_Engine.ActiveSession != null)
                {
                    if(_HasErrors)
                    {
                        AvailableEditCommands = new[] { EditCommand.AddEntireFile, EditCommand.AddErrorsFromFile };
                        DefaultEditCommand = EditCommand.AddErrorsFromFile;
                    }
                    else
                    {
                        AvailableEditCommands = new[] { EditCommand.AddEntireFile, };
                        DefaultEditCommand = EditCommand.AddEntireFile;
                    }
                }
                else
                    if (_HasErrors)
                    {
                        AvailableEditCommands = new[] { EditCommand.StartRegularEdit, EditCommand.StartErrorFixing };
                        DefaultEditCommand = EditCommand.StartErrorFixing;
                    }
                else
                {
                    AvailableEditCommands = new[] { EditCommand.StartRegularEdit };
                    DefaultEditCommand = EditCommand.StartRegularEdit;
                }
            }

            public object VisualElement => _Control;

            public void UpdateErrorPresenceFromBackgroundThread(bool hasErrors)
            {
                // Only the flag is written on the caller's thread; rebuilding the command lists
                // and raising notifications is handed to the engine's scheduler at Normal
                // priority.
                _HasErrors = hasErrors;
                _Engine.Services.Schedule(UpdateStatus, DispatchPriority.Normal);
            }

            public void Dispose()
            {
                // Detaches the two handlers added in the constructor; without this the engine
                // keeps calling UpdateStatus on this model.
                _Engine.ActiveSessionChanged -= _Engine_ActiveSessionChanged;
                _Engine.StateChanged -= _Engine_SessionStatusChanged;
            }

            internal void DoBeginEditingWithAI(ConfigurationState scopeDescriptor)
            {
                try
                {
                    // A null scope starts a regular edit; an ErrorFixingContext scope starts error
                    // fixing for the chosen error set.
                    _Engine.BeginEditingSession(_Engine.WorkspaceServices.CreateStructuredEditingContext(null, scopeDescriptor), false);
                }
                catch (Exception ex)
                {
                    _Engine.IdeHost.Owner.ReportException(ex);

                }
            }
        }
    }
}
