/*
 * A user control that shows the text of one log from a debug session summary, backed by a nested
 * view model. The model wraps a plain document in a ConsoleLog for display. Setting SelectedLog
 * rewrites that document's text, and the constructor picks the first log if there is one.
 * CreateControl builds the control around an existing model.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Dravidor.Core;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.Controls.RuleBased;
using DravidorDevTools.Editor.Interfaces;

namespace GardaTec.Debugging.FallbackDocuments
{
	public partial class DebugSessionSummaryPresenter : UserControl
	{
		public DebugSessionSummaryPresenter(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		public ModelImpl Model { get; }

		public class ModelImpl : ReportViewModelBase, IDisposable
		{
			private AdvancedCodeDocument _InnerDocument;
			public ModelImpl(LegacyProjectEditorBase parent, WorkerThreadWrapper<DebugSessionSummary> innerModel) : base(parent)
			{
				_InnerDocument = new AdvancedCodeDocument((string)null);
				Document = new ConsoleLog(this, _InnerDocument, false, null, null);
				InnerModel = innerModel;
				SelectedLog = InnerModel?.Logs?.FirstOrDefault();
				// The SelectedLog setter returns early when the value is unchanged, so with no
				// logs (null to null) the document would stay blank without this direct call.
				if (SelectedLog == null)
					UpdateDocument();
			}

			public WorkerThreadWrapper<DebugSessionSummary> InnerModel { get; }

			public ConsoleLog Document { get; }

			private SimpleNamedLog _SelectedLog;
			public SimpleNamedLog SelectedLog { get => _SelectedLog; set
				{
					// Re-selecting the same log raises no change notification and does not rebuild
					// the text.
					if (_SelectedLog == value)
						return;
					_SelectedLog = value;
					OnPropertyChanged(nameof(SelectedLog));
					UpdateDocument();
				}
			}

			private void UpdateDocument()
			{
				// A selected log shows its entries one per line, or "(Empty log)" if it has none.
				// With no selection, the error text is shown only when there are no logs at all;
				// otherwise the placeholder stays.
				string text = "No log selected";
				if (SelectedLog != null)
				{
					var log = SelectedLog.ToArray();
					if (log.Length == 0)
						text = "(Empty log)";
					else
						text = string.Join(Environment.NewLine, log);
				}
				else if (InnerModel?.Error != null)
				{
					if (InnerModel.Logs == null || InnerModel.Logs.Length == 0)
						text = InnerModel.Error.ToString();
				}

				// The whole content is replaced by a single plain paragraph.
				_InnerDocument.ReplaceContent(null, new CodeParagraph[] { CodeParagraph.FromText(text, ParagraphKind.Plain) });
			}

			public object CreateControl()
			{
				return new DebugSessionSummaryPresenter(this);
			}

			public override void Dispose()
			{
				base.Dispose();
			}
		}

	}
}
