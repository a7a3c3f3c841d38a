/*
 * Shows a TraceComment as a read-only editor document made from its AI control-step replies. Links
 * in that document raise ReferenceClicked. The Comment dependency property is passed to ModelImpl
 * only once the control is loaded. If it was set before that, the Loaded handler passes it on.
 * Each time ModelImpl gets a comment, it parses the replies, merges them, and replaces the text of
 * one shared TextBuffer. It then publishes a new EditorDocument5 wrapping that buffer through
 * Document.
 */
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;
using DravidorDevTools.Debugging.Tracing.Annotations;
using DravidorDevTools.Editor.Interfaces;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace GardaTec.Debugging.Tracing.Auxiliary
{
	public partial class StructuredTraceCommentViewer : UserControl
	{
		public event EventHandler<LinkActivatedEventArgs> ReferenceClicked;
		public static readonly DependencyProperty CommentProperty = DependencyProperty.Register(nameof(Comment), typeof(TraceComment), typeof(StructuredTraceCommentViewer));
		public static readonly DependencyProperty TokenColorsProperty = DependencyProperty.Register(nameof(TokenColors), typeof(ITokenColors), typeof(StructuredTraceCommentViewer));

		public TraceComment Comment { get => (TraceComment)GetValue(CommentProperty); set => SetValue(CommentProperty, value); }
		public ITokenColors TokenColors { get => (ITokenColors)GetValue(TokenColorsProperty); set => SetValue(TokenColorsProperty, value); }

		public ModelImpl Model { get; }

		public StructuredTraceCommentViewer()
		{
			// The model is created before InitializeComponent so bindings made in XAML can already
			// find it.
			Model = new ModelImpl();
			InitializeComponent();
			// Clicks on links in the report are sent out through ReferenceClicked, with this
			// control as the sender.
			edtReport.AddCustomElementSource(new CallbackLinkLayout(args => ReferenceClicked?.Invoke(this, args)));
			Loaded += StructuredTraceCommentViewer_Loaded;
		}

		private void StructuredTraceCommentViewer_Loaded(object sender, RoutedEventArgs e)
		{
			Model.Comment = Comment;
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if ((ReferenceEquals(CommentProperty, e.Property)) && IsLoaded)
				Model.Comment = Comment;
		}

		public class ModelImpl : NotifyPropertyChangedImpl
		{
			public DocumentCore Document { get => _Document; private set { _Document = value; OnPropertyChanged(nameof(Document)); } }
			/// <summary>
			/// There is no equality check, so even setting the same comment again rebuilds the
			/// document.
			/// </summary>
			public TraceComment Comment { get => _Comment; set { _Comment = value; OnPropertyChanged(nameof(Comment)); RebuildDocument(); } }

			void RebuildDocument()
			{
				List<ControlStepSummaryParser> sums = new List<ControlStepSummaryParser>();
				// A null comment gives no steps, which results in an empty document.
				foreach (AIControlStepSummary s in Comment?.GetControlSteps() ?? new AIControlStepSummary[0])
				{
					if (!string.IsNullOrEmpty(s.RawAIReply))
					{
						ControlStepSummaryParser cs;
						try { cs = new ControlStepSummaryParser(s.RawAIReply); }
						catch { cs = ControlStepSummaryParser.SynthesizeMonolithic(s.RawAIReply); }
						sums.Add(cs);
					}
				}
				ControlStepSummaryParser cssum = ControlStepSummaryParser.MergeUnique(sums, Comment?.GetAdditionalDynamicRanges());
				// Each rebuild wraps the same _InnerDocument buffer in a new document object. The
				// tag provider gets the merged result before the text is replaced, and Document
				// changes last.
				EditorDocument5 doc = new EditorDocument5(null, _InnerDocument, false, null, null);
				doc.AddTagProvider(_DynamicTagProvider);
				doc.RegisterTagProviderAndDependency(_DynamicTagProvider);
				_DynamicTagProvider.Update(cssum);
				_InnerDocument.ApplyChangesInExecutionContext(null, new TextEdit[] { TextEdit.FromString(string.Join("\n", cssum.Ranges.ArraySelect(e => e.GetRawText())), ReplaceMode.ReplaceText) });
				Document = doc;
			}
			DocumentCore _Document;
			TraceComment _Comment;
			internal TextBuffer _InnerDocument;
			internal ControlStepSummaryParser.AITagProvider _DynamicTagProvider;
			public ModelImpl()
			{
				_InnerDocument = new TextBuffer(null);
				_DynamicTagProvider = new ControlStepSummaryParser.AITagProvider();
			}
		}
	}
}
