/*
 * Shows a progress model as a list of stages with an optional read-only log editor below it. The
 * control passes its Progress property to a nested model. That model registers as the progress
 * model's log sink only while details are shown, and it creates the log document the first time
 * details turn on. Each log batch is appended to the document while a parallel list records each
 * line's kind, which a small editor backend reads to color lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Interfaces;
using DravidorDevTools.Editor.Coordinates;
using Dravidor.Core.Tools;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace Dravidor.GUI.Portable.Controls.Status
{
    public partial class ItemizedProgressControl : UserControl
    {
        /// <summary>
        /// Supplies the host used for UI-thread calls and scheduling; its Host may be null, so each
        /// use checks it.
        /// </summary>
        private readonly VisibilityTracker _Locator;

        /// <summary>
        /// View model for the control; it owns the log document and acts as the progress log sink
        /// while ShowDetails is true.
        /// </summary>
        public class ModelImpl : Dravidor.Core.Tools.NotifyPropertyChangedImpl, ProgressModel.IProgressSink
        {
            private EditorDocument? _LogDocument;
            private ProgressModel? _Progress;
            private bool _ShowDetails;

            /// <summary>
            /// One entry per appended log line in document order, so index n holds the kind of line
            /// n for the tokenizer's block-index lookup.
            /// </summary>
            private readonly List<LineKind> _LineKinds;

            private class SimpleBackend : IEditorBackend, ITokenizer
            {
                private ModelImpl _ModelImpl;
                private TokenType[] _TokenTypes;

                public SimpleBackend(ModelImpl model)
                {
                    _ModelImpl = model;
                    // Token types are indexed by the numeric LineKind value, so TokenizeLine can
                    // look one up by casting the kind.
                    _TokenTypes = new TokenType[3];
                    for (int i = 0; i < _TokenTypes.Length; i++)
                    {
                        _TokenTypes[i] = TokenTypeMapper.MakeGroup((LineKind)i);
                    }
                }

                public ITokenizer? Tokenizer => this;

                public TokenizationRequest CreateTokenizationRequestTemplate()
                {
                    return null;
                }

                public SourceRange GetWordExtents(SourceCoordinates coords, WordSearchFlags flags)
                {
                    return default;
                }

                public SmartIndentResult<Replacement> HandleSmartIndentation(SourceCoordinates insertionPoint, string insertedText, EditingParameters editingParameters)
                {
                    return default;
                }

                /// <summary>
                /// A non-normal line becomes one span covering the whole line, so it is colored as
                /// a unit; normal lines return null and keep default styling.
                /// </summary>
                public IEnumerable<TokenSpan>? TokenizeLine(TokenizationRequest request, ref TokenizationState stateStorage)
                {
                    var kind = _ModelImpl._LineKinds.TryGet(request.BlockIndex);
                    if (kind != LineKind.Normal)
                    {
                        return new TokenSpan[] { new TokenSpan(_TokenTypes.TryGet((int)kind), 0, request.TextLine.Length, request.TextLine) };
                    }
                    return null;
                }
            }

            public ModelImpl()
            {
                TokenColors = new SimpleTokenColors();
                _LineKinds = new List<LineKind>();
            }



            public EditorDocument? LogDocument
            {
                get => _LogDocument;
                private set { _LogDocument = value; OnPropertyChanged(nameof(LogDocument)); }
            }

            public ProgressModel? Progress
            {
                get => _Progress;
                set
                {
                    // Listeners are swapped here only while details are shown; when details are
                    // hidden, the ShowDetails setter attaches the current model later. The old
                    // model is detached before the new one is attached.
                    if (_ShowDetails && !ReferenceEquals(_Progress, value))
                    {
                        _Progress?.SetListener(null);
                        value?.SetListener(this);
                    }
                    _Progress = value;
                    OnPropertyChanged(nameof(Progress));
                }
            }

            public ITokenColorProvider TokenColors { get; }

            /// <summary>
            /// While details are shown, the stage list is capped at 150 so the log row gets the
            /// rest of the space.
            /// </summary>
            public double MaxStageListHeight => ShowDetails ? 150 : double.MaxValue;

            public bool ShowDetails
            {
                get => _ShowDetails;
                set
                {
                    if (value)
                    {
                        // The document is created once and kept while details are hidden, so
                        // earlier lines are still there when details reopen; the sink is detached
                        // while hidden.
                        if (LogDocument == null)
                        {
                            var doc = new EditorDocument(null, new DocumentOptions(null), false, null, null);
                            doc.SetReadOnly(true);
                            doc.SetBackend(new SimpleBackend(this));
                            LogDocument = doc;
                        }

                        _Progress?.SetListener(this);
                    }
                    else
                        _Progress?.SetListener(null);

                    // The field is set before DetailLevelChanged fires, so the control's handler
                    // sees the new ShowDetails value and an existing LogDocument.
                    _ShowDetails = value;
                    DetailLevelChanged?.Invoke(this, EventArgs.Empty);

                    OnPropertyChanged(nameof(ShowDetails));
                    OnPropertyChanged(nameof(ProgressRowHeight));
                    OnPropertyChanged(nameof(LogRowHeight));
                    OnPropertyChanged(nameof(MaxStageListHeight));
                }
            }

            public event EventHandler? DetailLevelChanged;
            /// <summary>
            /// The two rows swap sizing: with details, progress sizes to its content and the log
            /// takes the remaining space; without details, it is the reverse.
            /// </summary>
            public GridLength ProgressRowHeight => ShowDetails ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
            public GridLength LogRowHeight => ShowDetails ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;

            /// <summary>
            /// The sink is attached only after ShowDetails has created LogDocument, so LogDocument
            /// is non-null here.
            /// </summary>
            void ProgressModel.IProgressSink.OnWriteToLog(ProgressModel.ProgressLine[] items)
            {
                // Example: items "Build" and "Link" are written as "Build\nLink\n", and two kinds
                // are appended, keeping the line count and kind count in step.
                var text = string.Join("\n", items.ArraySelect(e => e.Text));
                _LineKinds.AddRange(items.ArraySelect(e => e.TokenType));
                // An empty range at (int.MaxValue, int.MaxValue) serves as the insertion point at
                // the document's end.
                LogDocument.GetBuffer().ApplyEdits(null, new TextEdit[] { new TextEdit(SourceRange.MakeEmpty(new SourceCoordinates(int.MaxValue, int.MaxValue)), text + "\n", ReplaceMode.None) });
            }

            private class SimpleTokenColors : ITokenColorProvider
            {
                public int Generation => 0;

                /// <summary>
                /// Warnings map to red and information to dark goldenrod; every other kind gets
                /// null.
                /// </summary>
                public Color? GetTokenColor(object? tokenType)
                {
                    if(tokenType is LineKind t)
                    {
                        switch (t)
                        {
                            case LineKind.Warning:
                                return Colors.Red;
                            case LineKind.Information:
                                return Colors.DarkGoldenrod;
                        }
                    }
                    return null;
                }
            }
        }


        public ItemizedProgressControl()
        {
            // The model is created before InitializeComponent, so it exists when the markup loads.
            Model = new ModelImpl();
            InitializeComponent();

            Model.DetailLevelChanged += Model_DetailLevelChanged;
            _Locator = new VisibilityTracker(this);
        }

        private void Model_DetailLevelChanged(object? sender, EventArgs e)
        {
            // When details open, the caret goes to column 0 of the last line with bottom reveal,
            // on the UI thread, to show the newest entry; this is skipped if there is no host yet.
            if (Model.ShowDetails)
            {
                var host = _Locator.Host;
                if (host != null)
                {
                    var doc = Model.LogDocument;
                    host.InvokeOnUi(() => doc.GetController().SetCaretPosition(new SourceCoordinates(int.MaxValue, 0), LineRevealMode.Bottom));
                }
            }
            // The height hint is the two grids' heights plus 200; for example, 40 and 30 give 270.
            DetailLevelChanged?.Invoke(this, new DetailLevelEventArgs(
                Model.ShowDetails,
                KeyEventHooks.GetHeight(topGrid) + KeyEventHooks.GetHeight(bottomGrid) + 200));
        }

        public event EventHandler<DetailLevelEventArgs>? DetailLevelChanged;

        public static readonly StyledProperty<ProgressModel?> ProgressProperty =
            AvaloniaProperty.Register<ItemizedProgressControl, ProgressModel?>(nameof(Progress));

        public ProgressModel? Progress
        {
            get => GetValue(ProgressProperty);
            set => SetValue(ProgressProperty, value);
        }


        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            // A new value that is not a ProgressModel, including null, clears the model's
            // progress.
            if (change.Property == ProgressProperty)
                Model.Progress = change.NewValue as ProgressModel;
        }

        public ModelImpl Model { get; }

        public event EventHandler CancelClicked;


        private void Cancel_Click(object? sender, RoutedEventArgs e)
        {
            CancelClicked?.Invoke(this, EventArgs.Empty);
        }

        private void StagePresenter_Loaded(object? sender, RoutedEventArgs e)
        {
            if(sender is Panel p && p.DataContext is StageContext stage)
            {
                stage.AddChangeHandler((s, args) =>
                {
                    try
                    {
                        // On each stage change the panel is scrolled into view through the host's
                        // scheduler; exceptions from scheduling are caught and ignored.
                        _Locator.Host?.Scheduler?.Schedule(() =>
                        {
                            // The check is repeated when the action runs, because the control may
                            // have been unloaded or hidden since it was scheduled.
                            if (IsLoaded && IsVisible)
                                p.BringIntoView();
                        }, DispatcherPriorityValue.Normal);
                    }
                    catch { }
                });

            }
        }
    }
}
