/*
 * Lets the terminal model replay a stored command, move between folders, and turn a finished
 * command's output into clickable errors and a per-command menu. Replaying a command first checks
 * for a running command and may refresh the project list. It then loads the directory, command
 * line and environment before issuing a Run request. For output analysis, an attachment created
 * for each command summary builds a background job that feeds every output line to a parser
 * supplied by the target. The parser reports messages into a shared sink, the job ties them to
 * their lines and records link spans, and a summary counts errors and warnings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Dravidor.Core.Tools;
using DravidorDevTools;
using DravidorDevTools.Commands;
using GardaTec.Tools;
using DravidorDevTools.Documents;
using DravidorDevTools.Building;
using Dravidor.ObjectSystem;
using Dravidor.Logging;
using DravidorDevTools.Parsing;
using DravidorPortableGUI.PlatformAbstraction;
using DravidorDevTools.Editor.Coordinates;
using DravidorPortableGUI.Tools;
using DravidorDevTools.Parsing.BuildLog;
using DravidorPortableGUI.Diagnostics;
using DravidorDevTools.Commands.Terminal;
using GardaTec.StartPage;
using DravidorTargets.Common;
using GardaTec.StartPage.Menu;
using GardaTec.Solutions;
using Avalonia.Threading;
using DravidorPortableGUI.Controls;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Avalonia.Markup.Xaml;
using DravidorTargets.Common.Preferences;
using DravidorTargets.Common.Configurations;

namespace GardaTec.Terminal
{
    public partial class SmartTerminalToolWindow : UserControl
    {
        public partial class ModelImpl : NotifyPropertyChangedImpl, IToolWindow, IDisposable, ITerminalFrameworkDocumentContainingObject, ICommandHistorySink
        {
            /// <summary>
            /// Loads a saved terminal command into the editor state and runs it as if the user had
            /// pressed Run.
            /// </summary>
            public void StartCommand(ITerminalCommand cmd)
            {
                // Done before any state is touched, so the directory, command line and environment
                // are not changed while a command is still active.
                EnsureCommandIsNotRunning();
                // The project list is refreshed when an update was flagged as pending or when
                // _History is still null.
                if (_ProjectListUpdatePending || _History == null)
                    UpdateProjectList();
                SetCurrentDirectory(cmd.GetWorkingDirectory(), true);
                ReplaceCommandLine(cmd.CommandLine);
                // Environments are compared by their multi-line text form, and a command with no
                // environment is compared as an empty string.
                var envKey = cmd.Environment?.ToMultiLineString() ?? "";
                // The null-conditional skips null entries. If EnvironmentSets itself is null,
                // matching is null and the else branch builds a new list.
                var matching = EnvironmentSets?.FirstOrDefault(e => e?.Environment.ToMultiLineString() == envKey);
                if (matching != null)
                    SelectedEnvironmentSet = matching;
                else
                {
                    // Every earlier entry named SavedEnvName is dropped, so the list holds at most
                    // one saved environment. A null EnvironmentSets starts from an empty list.
                    var predefined = EnvironmentSets?.Where(q => q.Environment.Name != SavedEnvName).ToList() ?? new List<EnvironmentWrapper>();
                    // The records and setup files are copied into new lists. Missing records
                    // become an empty list, while missing setup files stay null. The saved set is
                    // marked for export.
                    var saved = new EnvironmentWrapper(new NamedEnvironment { Name = SavedEnvName, Records = cmd.Environment?.Records?.ToList() ?? new List<ModifiedEnvirionment.Record>(), EnvironmentSetupFiles = cmd.Environment?.EnvironmentSetupFiles?.ToList() }, true);
                    predefined.Add(saved);
                    // The list is assigned before the selection, so the selected entry is already
                    // part of EnvironmentSets.
                    EnvironmentSets = predefined.ToArray();
                    SelectedEnvironmentSet = saved;
                }
                // Sends the same Run request the command-line editor raises, so the command takes
                // the normal run path.
                ProcessCommand(new CommandLineEditor.SpecialCommandEventArgs(CommandLineEditor.CommandLineEditorCommand.Run));
            }
            /// <summary>
            /// Pairs a named environment with an export flag. ToString returns the name, so any
            /// text display of a wrapper shows the environment name.
            /// </summary>
            public class EnvironmentWrapper
            {
                public readonly NamedEnvironment Environment;
                public EnvironmentWrapper(NamedEnvironment environment, bool shouldExport)
                {
                    Environment = environment;
                    ShouldExport = shouldExport;
                }

                public override string ToString()
                {
                    return Environment.Name;
                }

                public bool ShouldExport { get; }
            }

            /// <summary>
            /// Moves the terminal to the folder that holds the editor's current document. Throws
            /// when no valid document is open.
            /// </summary>
            public void GoToDocumentFolder()
            {
                var doc = _Target.CurrentlyOpenDocument;
                if (!doc.IsValid)
                    throw new Exception("No document is currently open");
                var containerFolder = doc.Parent();
                GoToFolder(containerFolder);
            }

            /// <summary>
            /// Inserts the current document's path, relative to the terminal directory, into the
            /// command line.
            /// </summary>
            internal void InsertDocumentPath()
            {
                var doc = _Target.CurrentlyOpenDocument;
                if (!doc.IsValid)
                    throw new Exception("No document is currently open");
                // A relative path is only computed when both paths are on the same target.
                if (CurrentDirectory.TargetID != doc.TargetID)
                    throw new Exception("The currently open document is on a different target");
                // Uses C++-style slashes and case-insensitive comparison. An empty result is
                // treated as failure rather than inserted.
                var rel = PathTools.GetRelativePath(CurrentDirectory.FullPath, doc.FullPath, PathTools.SlashType.Cpp, PathSemanticsFlags.CaseInsensitive | PathSemanticsFlags.ExpectDirectory);
                if (string.IsNullOrEmpty(rel))
                    throw new Exception("Failed to determine the relative path");
                InsertCommandLineChunk(rel);
            }
            /// <summary>
            /// Exposes directory navigation as commands in the Terminal.Navigation group, hidden
            /// from menus, each forwarding to the model.
            /// </summary>
            [CommandTargetGroup("Terminal.Navigation")]
            class TerminalNavigationCommandTarget : ISystematicCommandTargetWithNewCommands
            {
                ModelImpl _Model;
                public TerminalNavigationCommandTarget(ModelImpl model)
                {
                    _Model = model;
                }
                [VisibleCommand("Go To Parent Directory", HideFromMenu = true)]
                public void GoToParentDirectory(CommandContext target)
                {
                    _Model.NavigateDirectory(NavigationCommand.Up);
                }

                [VisibleCommand("Go To Root Directory", HideFromMenu = true)]
                public void GoToRootDirectory(CommandContext target)
                {
                    _Model.NavigateDirectory(NavigationCommand.Root);
                }

                [VisibleCommand("Edit Selected File", HideFromMenu = true)]
                public void EditSelectedFile(CommandContext target)
                {
                    _Model.OpenSelectionInEditor();
                }
            }
            /// <summary>
            /// Kinds of directory moves passed to NavigateDirectory. Of these, only Up and Root are
            /// issued by the command target above.
            /// </summary>
            public enum NavigationCommand
            {
                PreviousDirectory,
                NextDirectory,
                Up,
                Root
            }

            /// <summary>
            /// Commands in the Terminal.Other group. It also serves as the search target by
            /// focusing the terminal's search box.
            /// </summary>
            [CommandTargetGroup("Terminal.Other")]
            private class OtherTerminalCommandsTarget : ISystematicCommandTargetWithNewCommands, ISearchCommandTarget
            {
                private ModelImpl _Model;
                public OtherTerminalCommandsTarget(ModelImpl model) { _Model = model; }

                [VisibleCommand("Clear Output", HideFromMenu = true)]
                public void ClearOutput(CommandContext target) { _Model.ClearConsole(); }

                [VisibleCommand("Toggle File Panel", HideFromMenu = true)]
                public void ToggleFilePanel(CommandContext target) { _Model.DirectoryContents.ShowNormally = !_Model.DirectoryContents.ShowNormally; }

                public void Find(CommandContext target, bool modal)
                {
                    _Model._Control.txtSearch.Focus();
                    // Selecting the existing text lets a new query replace the old one as soon as
                    // the user types.
                    _Model._Control.txtSearch.SelectAll();

                }

                public void GoToNextMatch(CommandContext target, bool modal)
                {
                }
            }

            /// <summary>
            /// Creates, for each finished command, the attachment that drives error extraction,
            /// output hyperlinks and the command's menu.
            /// </summary>
            class CommandAnalyzerImpl : ICommandAnalyzer
            {
                readonly ModelImpl _Model;
                /// <summary>
                /// Collects the messages the build log parser creates during one extraction run.
                /// Scopes, log lines and build completion are ignored, and pending messages are
                /// kept in creation order.
                /// </summary>
                class SimpleSink : IBuildMessageSink
                {
                    /// <summary>
                    /// Holds a parsed message and the terminal line it came from. If either is
                    /// unset, ExportMessages skips it.
                    /// </summary>
                    internal class Message : IPendingBuildMessage
                    {
                        TerminalLines.TerminalLine _TerminalLine;
                        ParsedBuildMessage _Message;

                        public ParsedBuildMessage ParsedMessage => _Message;
                        public TerminalLines.TerminalLine Line => _TerminalLine;
                        public void Cancel()
                        {
                        }

                        /// <summary>
                        /// Stores the parsed result. lineCount is not used, so a message is linked
                        /// only to the line given to AttachLineInfo.
                        /// </summary>
                        public void Complete(ParsedBuildMessage msg, int lineCount)
                        {
                            _Message = msg;
                        }

                        internal void AttachLineInfo(TerminalLines.TerminalLine storedLine)
                        {
                            // The first line attached while Text is still null is kept. Later
                            // calls for the same message do not replace it.
                            if (_TerminalLine.Text == null)
                                _TerminalLine = storedLine;
                        }
                    }

                    public void StoreLogLine(LogLine msg)
                    {
                    }

                    private readonly List<Message> _Messages = new List<Message>();

                    public IBuildScope CreateBuildScope(BuildConfiguration micro)
                    {
                        return null;
                    }

                    public IPendingBuildMessage CreatePendingMessage(IBuildScope scope)
                    {
                        var msg = new Message();
                        _Messages.Add(msg);
                        return msg;
                    }

                    public void OnBuildCompleted(VirtualProjectBuildType buildType, bool success)
                    {
                    }

                    /// <summary>
                    /// Turns each message that has both text and a source line into a link covering
                    /// that line's characters.
                    /// </summary>
                    internal List<CommandErrorMessageLink> ExportMessages()
                    {
                        var result = new List<CommandErrorMessageLink>();
                        foreach (var msg in _Messages)
                        {
                            // The range is inclusive. For example, a 12-character line at offset
                            // 100 gives 100 to 111.
                            if (msg.ParsedMessage.MessageText != null && msg.Line.Text != null)
                                result.Add(new CommandErrorMessageLink(msg.ParsedMessage, new RelativeRange(msg.Line.Offset, msg.Line.Offset + msg.Line.Text.Length - 1)));
                        }
                        return result;
                    }
                }
                /// <summary>
                /// Background job that runs the parser over every stored output line. It links
                /// parsed messages to their lines and collects clickable spans.
                /// </summary>
                class ErrorCountingJob : IMessageExtractionJob
                {
                    TerminalLines _Lines;
                    readonly SimpleSink _Sink;
                    readonly IBuildLogParser _Parser;
                    private readonly ModelImpl _Model;

                    /// <summary>
                    /// Clicking this link asks the target to open the related file at the related
                    /// coordinates.
                    /// </summary>
                    class MessageLink : IMessageLink
                    {
                        private readonly ModelImpl _Model;

                        public MessageLink(ModelImpl model, SourceLocationReference relatedLocation)
                        {
                            _Model = model;
                            _RelatedLocation = relatedLocation;
                        }

                        public bool IsValid => true;
                        private readonly SourceLocationReference _RelatedLocation;

                        public void Invoke()
                        {
                            _Model._Target.OpenFile(_RelatedLocation.RelatedPath, _RelatedLocation.RelatedCoordinates);
                        }
                    }
                    public ErrorCountingJob(ModelImpl model, TerminalLines lines, SimpleSink sink, IBuildLogParser parser)
                    {
                        _Model = model;
                        _Lines = lines;
                        _Sink = sink;
                        _Parser = parser;
                    }
                    public IExtractedErrors RunFromBackgroundThread(BackgroundJobCancellation cancel)
                    {
                        var hyperlinks = new List<TerminalHyperlink>();
                        foreach (var line in _Lines.Lines)
                        {
                            // Each line is parsed as error output. If the result carries a message
                            // created by SimpleSink, that message is tied to this line.
                            var paeo = _Parser.ParseBuildLogLine(line.GetText(), OutputLineType.Error, null, null, null);
                            if (paeo.OriginalMessage is SimpleSink.Message msg)
                                msg.AttachLineInfo(line);

                            // A matched link is mapped from text indexes back to screen rows and
                            // columns, because one logical line can wrap across several rows.
                            if (paeo.MatchedLink.MatchLength > 0)
                            {
                                var start = line.MapIndexBackToMonitorCoordinates(paeo.MatchedLink.MatchOffset);
                                var end = line.MapIndexBackToMonitorCoordinates(paeo.MatchedLink.MatchOffset + paeo.MatchedLink.MatchLength);
                                // Adds one hyperlink per row. For example, start (row 5, X 70) and
                                // end (row 6, X 10) give row 5 from 70 with length
                                // int.MaxValue-70, and row 6 from 0 with length 10.
                                for (int i = start.RowIndex; i <= end.RowIndex; i++)
                                {
                                    var startX = i == start.RowIndex ? start.X : 0;
                                    var endX = i == end.RowIndex ? end.X : int.MaxValue;
                                    hyperlinks.Add(new TerminalHyperlink(i, startX, endX - startX, new MessageLink(_Model, paeo.MatchedLink.RelatedLocation)));
                                }
                            }
                        }
                        // Messages are exported only after all lines are parsed, so each one has
                        // had its chance to receive its line.
                        return new ErrorSummary(_Sink.ExportMessages(), hyperlinks);
                    }
                }
                /// <summary>
                /// Result of one extraction: message links, hyperlinks, error and warning counts,
                /// and a short summary text.
                /// </summary>
                class ErrorSummary : IExtractedErrors
                {
                    public readonly int ErrorCount;
                    public readonly int WarningCount;

                    public string Summary
                    {
                        get;
                    }

                    public CommandErrorMessageLink[] Messages
                    {
                        get;
                    }

                    public TerminalHyperlink[] Hyperlinks
                    {
                        get;
                    }

                    public ErrorSummary(List<CommandErrorMessageLink> messages, List<TerminalHyperlink> hyperlinks)
                    {
                        Messages = messages.ToArray();
                        Hyperlinks = hyperlinks.ToArray();
                        ErrorCount = 0;
                        WarningCount = 0;
                        foreach (var m in messages)
                        {
                            // Message types other than Error and Warning stay in Messages but are
                            // counted in neither total.
                            if (m.ParsedMessage.MessageType == ParsedBuildMessageType.Error)
                                ErrorCount++;
                            else if (m.ParsedMessage.MessageType == ParsedBuildMessageType.Warning)
                                WarningCount++;
                        }
                        List<string> parts = new List<string>();
                        if (ErrorCount > 0)
                            parts.Add(ErrorCount.Pluralize("error"));
                        if (WarningCount > 0)
                            parts.Add(WarningCount.Pluralize("warning"));
                        // Non-zero counts are joined with " and ". With no errors and no warnings,
                        // parts is empty and Summary becomes an empty string.
                        Summary = string.Join(" and ", parts.ToArray());
                    }
                }

                /// <summary>
                /// Per-command object that supplies the command's menu, acts as its own quick
                /// action bar, handles link clicks and creates the extraction job.
                /// </summary>
                class Attachment : IClickableConsoleLinkCommandAttachment, IQuickActionBarHost, IHyperlinksCommandAttachment, IQuickActionBar
                {
                    private readonly ModelImpl _Model;
                    CommandSummary _Summary;

                    public Attachment(ModelImpl model, CommandSummary summary)
                    {
                        _Model = model;
                        _Summary = summary;
                    }

                    /// <summary>
                    /// The list is rebuilt on each read, so the favorite entry and the error import
                    /// option reflect the current state.
                    /// </summary>
                    public IEnumerable<IUIMenuItem> Items
                    {
                        get
                        {
                            UIMenuItem viewOutputItem = new UIMenuItem("View Output as Text File", () =>
                            {
                                // Throws when the stored output has no line texts. Otherwise the
                                // lines are joined with newlines and opened as a document.
                                var lines = _Summary.GetLines().GetLineTexts() ?? throw new Exception("Command output not available");
                                string contents = String.Join("\n", lines);
                                // The title falls back to "(unnamed)" when the command has no
                                // preferred display name.
                                _Model._Target.OpenDocumentContents(contents, (_Summary.CommandLine.GetPreferredDisplayName() ?? "(unnamed)") + " - Output");

                            });
                            viewOutputItem.SetPreferredIcon(CommonActionIcons.ViewLog);
                            List<IUIMenuItem> items = new List<IUIMenuItem>
                            {
                                viewOutputItem
                            };

                            UIMenuItem itemToCommandLineEditor = new UIMenuItem("Copy into Command Line Editor", () =>
                            {
                                _Model.ReplaceCommandLine(_Summary.CommandLine.CommandLine);
                            });
                            itemToCommandLineEditor.SetPreferredIcon(CommonActionIcons.Edit);
                            items.Add(itemToCommandLineEditor);
                            // The favorite entry only appears while the command is not already a
                            // favorite.
                            if (!_Model.IsFavoriteCommand(_Summary.CommandLine))
                            {
                                var added = new UIMenuItem("Add to Favorite Command List", () =>
                                {
                                    _Model.SetFavoriteCommandFlag(_Summary.CommandLine, true);
                                });
                                added.SetPreferredIcon(CommonActionIcons.Favorite);
                                items.Add(added);
                            }

                            // Error import is offered only when the extracted result is an
                            // ErrorSummary holding at least one message.
                            if(_Summary.ExtractedErrors is ErrorSummary errs
                                && errs.Messages.Length > 0)
                            {
                                items.Add(new UIMenuItem("Import Errors to Error List", PublishErrors));
                            }
                            // The target receives the built list before it is returned.
                            _Model._Target.PopulateCommandmenu(_Summary, items);
                            return items;
                        }
                    }

                    public IQuickActionBar QuickActions => this;

                    /// <summary>
                    /// Sends the summary to the error list, with HighlightTerminalRange passed as a
                    /// callback. Does nothing when no ErrorSummary is present.
                    /// </summary>
                    void PublishErrors()
                    {
                        if (_Summary.ExtractedErrors is ErrorSummary errs)
                        {
                            _Model._Target.PopulateErrorList(errs, _Model.HighlightTerminalRange);

                        }
                    }
                    #region IClickableConsoleLinkCommandAttachment
                    /// <summary>
                    /// Clicking the command's console link imports its errors, the same as the menu
                    /// entry.
                    /// </summary>
                    public void OnLinkClicked()
                    {
                        PublishErrors();
                    }
                    #endregion

                    /// <summary>
                    /// Returns null when the output is empty or the target gives no parser for this
                    /// command line. The sink is shared by the parser and the job, so messages the
                    /// parser creates can be exported by the job.
                    /// </summary>
                    public IMessageExtractionJob CreateMessageExtractionJob()
                    {
                        var lines = _Summary.GetLines();
                        if (!lines.HasContents())
                            return null;
                        var sink = new SimpleSink();
                        var parser = _Model._Target.CreateCommandLogParser(_Summary.CommandLine, sink);
                        if (parser == null)
                            return null;
                        return new ErrorCountingJob(_Model, lines, sink, parser);
                    }
                }

                public CommandAnalyzerImpl(ModelImpl model)
                {
                    _Model = model;
                }

                #region ICommandAnalyzer Members

                public IHyperlinksCommandAttachment CreateCommandAttachment(CommandSummary summary)
                {
                    return new Attachment(_Model, summary);
                }

                #endregion
            }

            /// <summary>
            /// Always returns false, so no key press is claimed here.
            /// </summary>
            public bool PreviewKeyPress(TerminalKeyEventArgs keyEvent)
            {
                return false;
            }

            /// <summary>
            /// Appends the chosen executable's folder to PATH. Windows paths use %PATH% with a
            /// semicolon, and other paths use $PATH with a colon. An invalid pick changes nothing.
            /// </summary>
            public void AddExecutableToPath()
            {
                var exe = _Target.ChooseExecutable(CurrentDirectory, "Select executable to add to PATH...", _Control.GetOwnerWindow(false));
                if (exe.IsValid)
                {
                    var dir = exe.Parent();
                    if (_Target.IsWindowsPath(exe))
                        UpdateEnvironment(new ModifiedEnvirionment.Record { VariableName = "PATH", Value = "%PATH%;" + dir.ToString()});
                    else
                        UpdateEnvironment(new ModifiedEnvirionment.Record { VariableName = "PATH", Value = "$PATH:" + dir.ToString() });
                }
            }

            public void CancelCompletion()
            {
                // Does nothing when no completion session exists.
                _CompletionSession?.Cancel();
            }
        }

        /// <summary>
        /// Builds presentation rules that pair the values Build, Windows and Linux with 16x16 icons
        /// from avares resources.
        /// </summary>
        static EnumRuleCollection CreateEnvironmentIconRules()
        {
            return new EnumRuleCollection
            {
                new PresentationRule { Value = "Build", Image = LoadIcon("avares://DravidorPortableGUI/Icons/16x16/Actions/build-diagonal.png") },
                new PresentationRule { Value = "Windows", Image = LoadIcon("avares://DravidorPortableGUI/Icons/16x16/Tools/win10.png") },
                new PresentationRule { Value = "Linux", Image = LoadIcon("avares://DravidorPortableGUI/Icons/16x16/Tools/linux.png") },
            };
        }

        static IImage LoadIcon(string uri)
        {
            // Opens the asset stream through Avalonia's AssetLoader and decodes it into a bitmap.
            return new Bitmap(AssetLoader.Open(new Uri(uri)));
        }
    }
}
