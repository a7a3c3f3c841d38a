using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Dravidor.Core.Tools;

namespace Dravidor.GUI.Portable.Controls.Status
{
    /// <summary>
    /// The kind of a log line, which picks its colour in the detailed log.
    /// </summary>
    public enum LineKind
    {
        Normal,
        Warning,
        Information,
    }

    public enum StageStatus
    {
        Queued,
        Running,
        Succeeded,
        HasWarnings,
        Failed,
        Skipped,
    }

    /// <summary>
    /// The progress of a task made of named stages, as the itemized progress control shows it: the
    /// stages with their status, the overall progress, a summary line and a detailed log. The task
    /// reports through BeginStage, EndStage, SetProgress and WriteLog; the log goes to the listener
    /// while one is set, and lines written before that are handed to it when it is set.
    /// </summary>
    public class ProgressModel : NotifyPropertyChangedImpl
    {
        public interface IProgressSink
        {
            void OnWriteToLog(ProgressLine[] items);
        }

        public class ProgressLine
        {
            public ProgressLine(string text, LineKind kind)
            {
                Text = text;
                TokenType = kind;
            }

            public string Text { get; }
            public LineKind TokenType { get; }
        }

        readonly List<ProgressLine> _log = new List<ProgressLine>();
        IProgressSink _listener;
        double _progress = -1;
        string _summary;
        StatusReport _reviewMessage;
        bool _isFinished;

        public ProgressModel(string title, params string[] stageNames)
        {
            Title = title;
            foreach (var name in stageNames ?? Array.Empty<string>())
                ObservableStages.Add(new StageContext(name));
        }

        public string Title { get; }
        public ObservableCollection<StageContext> ObservableStages { get; } = new ObservableCollection<StageContext>();

        /// <summary>From 0 to 1; negative while unknown.</summary>
        public double Progress => _progress;
        public bool HasNoProgress => _progress < 0;
        public string ProgressSummary => _summary;

        /// <summary>The outcome shown in place of the progress bar once the task has ended.</summary>
        public StatusReport ReviewMessage => _reviewMessage;

        /// <summary>Text that tells what was installed; when set, the window stays open at the end to show it.</summary>
        public string InstallationCompletionText { get; set; }
        public bool ShouldCloseOnCompletion { get; set; }
        public string CloseButtonText => _isFinished ? "Close" : "Cancel";

        public void SetListener(IProgressSink listener)
        {
            _listener = listener;
            if (listener != null && _log.Count > 0)
                listener.OnWriteToLog(_log.ToArray());
        }

        public StageContext BeginStage(string name)
        {
            var stage = ObservableStages.FirstOrDefault(s => s.Name == name);
            if (stage == null)
                ObservableStages.Add(stage = new StageContext(name));
            stage.Status = StageStatus.Running;
            SetSummary(name + "...");
            return stage;
        }

        public void EndStage(StageContext stage, StageStatus status) => stage.Status = status;

        public void SetProgress(double progress, string summary)
        {
            _progress = progress;
            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(HasNoProgress));
            SetSummary(summary);
        }

        void SetSummary(string summary)
        {
            _summary = summary;
            OnPropertyChanged(nameof(ProgressSummary));
        }

        public void WriteLog(string text, LineKind kind = LineKind.Normal)
        {
            var lines = (text ?? "").Split('\n').Select(l => new ProgressLine(l.TrimEnd('\r'), kind)).ToArray();
            _log.AddRange(lines);
            _listener?.OnWriteToLog(lines);
        }

        /// <summary>Ends the task: stages still queued are skipped, and the outcome replaces the progress bar.</summary>
        public void Finish(StatusReport outcome)
        {
            foreach (var stage in ObservableStages.Where(s => s.Status == StageStatus.Queued))
                stage.Status = StageStatus.Skipped;
            _isFinished = true;
            _reviewMessage = outcome ?? new StatusReport(Dravidor.Core.StatusReportType.Success, InstallationCompletionText ?? "Done");
            OnPropertyChanged(nameof(ReviewMessage));
            OnPropertyChanged(nameof(CloseButtonText));
        }
    }

    /// <summary>One stage of a progress model; its status changes are reported to the handlers added.</summary>
    public class StageContext : NotifyPropertyChangedImpl
    {
        StageStatus _status;
        event EventHandler _changed;

        public StageContext(string name) => Name = name;

        public string Name { get; }

        public StageStatus Status
        {
            get => _status;
            set
            {
                if (_status == value)
                    return;
                _status = value;
                OnPropertyChanged();
                _changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public void AddChangeHandler(EventHandler handler) => _changed += handler;
    }
}
