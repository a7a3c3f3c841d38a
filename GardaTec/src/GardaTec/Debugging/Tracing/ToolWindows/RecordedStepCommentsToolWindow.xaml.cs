/*
 * Shows the saved comment for the trace session's selected event. A selection change, or the
 * window becoming visible, runs UpdateComment. UpdateComment looks up the event's serial number in
 * the debug session's annotations and publishes the result as Comment. Link clicks inside the
 * comment go to the host tree.
 */
using Dravidor.GUI.Portable.Controls.HyperGrid;
using GardaTec.Debugging.ToolWindows;
using DravidorDevTools.Debugging;
using DravidorDevTools.Debugging.Tracing;
using DravidorDevTools.FileFormats.TraceFiles;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace GardaTec.Debugging.Tracing.ToolWindows
{
	/// <summary>
	/// Interaction logic for RecordedStepCommentsToolWindow.xaml
	/// </summary>
	public partial class RecordedStepCommentsToolWindow : UserControl
	{
		public RecordedStepCommentsToolWindow(ModelImpl model)
		{
			this.Model = model;
			this.InitializeComponent();
		}

		public ModelImpl Model { get; }

		private void StructuredTraceCommentViewer_ReferenceClicked(object sender, LinkActivatedEventArgs e)
		{
			try
			{
				Model.HandleReferenceClick(e);
			}
			catch
			{
			}
		}

		public partial class ModelImpl : ToolWindowModelBase, IToolWindow2, IFocusAware, IDisposable
		{
			void TraceEvents_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName == nameof(TraceViewModel.SelectedEvent))
					UpdateComment();
			}

			void UpdateComment()
			{
				// Selection changes are ignored while hidden; ApplyVisibility catches up when the
				// window is shown again.
				if (!_IsVisible)
					return;
				var e = _View.Session.SelectedEvent;
				var annotations = (_Host.Cache.DebugSession as DebugSessionManager)?.Annotations;
				// Comment becomes null when nothing is selected or when the session is not a
				// DebugSessionManager with annotations.
				if (e != null && annotations != null)
					Comment = annotations.GetComment(e.SerialNumber);
				else
					Comment = null;
			}

			public TraceComment Comment
			{
				get => _Comment;
				private set { _Comment = value; RaisePropertyChanged(nameof(Comment)); }
			}

			public ITokenColors TokenColors => _Host.Preferences;

			public string Name => "Saved Comments";

			public object Icon => null;

			public object Control => _Control;

			public void OnFocusStateChanged(FocusState state)
			{
				
			}

			void ApplyVisibility(bool isVisible)
			{
				_IsVisible = isVisible;
				if (isVisible)
					UpdateComment();
			}

			public event EventHandler TitleChanged;

			public event EventHandler RequestActivation;

			public event EventHandler RequestClose;

			internal void HandleReferenceClick(LinkActivatedEventArgs reference)
			{
				_Host.Tree?.Attach(reference);
			}
		}
	}
}
