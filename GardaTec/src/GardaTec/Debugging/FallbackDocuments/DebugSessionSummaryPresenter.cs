/*
 * Shows a debug session's text in an editor document. The model keeps a selected log. Each change
 * of selection rewrites the shared text buffer and the Text property, and the constructor makes
 * sure the text is set once even when no log exists.
 */
using System;
using System.Linq;

namespace GardaTec.Debugging.FallbackDocuments
{
	/// <summary>
	/// Interaction logic for DebugSessionSummaryPresenter.xaml
	/// </summary>
	public partial class DebugSessionSummaryPresenter : System.Windows.Controls.UserControl
	{
		public DebugSessionSummaryPresenter(ModelImpl model)
		{
			Model = model;
			this.InitializeComponent();
		}

		public ModelImpl Model { get; }
		public class ModelImpl : ToolWindowModelBase, IDisposable
		{
			TextBuffer _InnerDocument;
			Dravidor.Core.SimpleNamedLog _SelectedLog;

			public DebugSessionInfo InnerModel { get; }
			/// <summary>The text the page shows: the selected log, or the summary.</summary>
			public string Text { get; private set; }
			public EditorDocument5 Document { get; }
			public Dravidor.Core.SimpleNamedLog SelectedLog
			{
				get => _SelectedLog;
				set
				{
					// Returning on an equal value avoids rewriting the buffer when the same log is
					// set again.
					if (_SelectedLog == value)
						return;
					_SelectedLog = value;
					OnPropertyChanged("SelectedLog");
					UpdateDocument();
				}
			}

			public ModelImpl(SystematicScope bundle, DebugSessionInfo innerModel) : base(bundle)
			{
				_InnerDocument = new TextBuffer(null);
				Document = new EditorDocument5(this, _InnerDocument, false, null, null);
				InnerModel = innerModel;
				// The setter only rebuilds the text when the value differs from the field's
				// initial null, so a null first log needs the explicit call below.
				SelectedLog = innerModel?.GetLogs()?.FirstOrDefault();
				if (SelectedLog == null)
					UpdateDocument();
			}

			/// <summary>
			/// A selected log gives its lines joined by Environment.NewLine, or "(Empty log)" if it
			/// has none. Without a selection, the summary text is shown only when the session has
			/// no logs. Every other case shows "No log selected".
			/// </summary>
			void UpdateDocument()
			{
				var text = "No log selected";
				if (SelectedLog != null)
				{
					var lines = SelectedLog.ToArray();
					text = lines.Length == 0 ? "(Empty log)" : string.Join(Environment.NewLine, lines);
				}
				else if (InnerModel?.DebugSessionSummaryText != null)
				{
					if (InnerModel.GetLogs() == null || InnerModel.GetLogs().Length == 0)
						text = InnerModel.DebugSessionSummaryText.ToString();
				}
				// The buffer is filled before Text changes, so both hold the same string when
				// listeners are told.
				_InnerDocument.ReplaceAll(text);
				Text = text;
				OnPropertyChanged(nameof(Text));
			}
			public object CreateControl() => new DebugSessionSummaryPresenter(this);

			public override void Dispose() => base.Dispose();
		}
	}
}
