using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Dravidor.GUI.Portable.AdvancedEditor;

namespace ObroVex.GUI.ToolWindows
{
	/// <summary>
	/// The window of the AI session (the engine's active session, an editing or a debugging one):
	/// what the last step did, the session's status, the prompt editor (Dravidor's editor over the
	/// session's PromptDocument, which shows its '@' completion) and the commands that drive the
	/// session — run a step, go back, go forward, stop. It follows the engine's active session. An
	/// Avalonia control: the WPF tool window shows it through its host for Avalonia controls.
	/// </summary>
	public class AdvancedLinearSessionWindow : UserControl
	{
		public const string DefaultTitle = "AI Session";

		readonly ContentControl _PromptHost = new ContentControl { MinHeight = 60, Margin = new Thickness(0, 4, 0, 0) };

		public ModelImpl Model { get; }

		/// <summary>The editor of the shown session's prompt; null while no session is active.</summary>
		public AdvancedEditorPresenter PromptEditor => _PromptHost.Content as AdvancedEditorPresenter;

		public AdvancedLinearSessionWindow(AIEditingEngine engine)
		{
			Model = new ModelImpl(engine, this);
			DataContext = Model;
			Content = BuildView();
			Model.PropertyChanged += (s, e) => ShowPrompt();
			ShowPrompt();
		}

		/// <summary>The prompt of the shown session in a new editor, which shows the prompt's '@' completion.</summary>
		void ShowPrompt()
		{
			var prompt = Model.SessionModel?.PromptModel;
			if (prompt != null && PromptEditor?.Document == prompt.PromptDocument)
				return;
			var editor = prompt == null ? null : new AdvancedEditorPresenter(prompt.PromptDocument, AdvancedEditorPresenter.AdvancedEditorPresenterFlags.ReuseRegularTextBoxColors);
			if (prompt != null)
				prompt.CompletionHost = new CompletionHost(editor);
			_PromptHost.Content = editor;
		}

		Control BuildView()
		{
			var panel = new StackPanel { Margin = new Thickness(4) };
			panel.Children.Add(Bound(new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.Bold }, TextBlock.TextProperty, "SessionModel.SummaryLine"));
			panel.Children.Add(Bound(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, "SessionModel.UsageLine"));
			panel.Children.Add(Bound(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, "SessionModel.StatusMessage.Text"));
			panel.Children.Add(Bound(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, "SessionModel.IncomingEditWarning"));
			panel.Children.Add(Bound(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, "SessionModel.PromptModel.ModalReplyStatus.Text"));
			panel.Children.Add(_PromptHost);

			var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
			buttons.Children.Add(Command("Run step", m => m.StartStep()));
			buttons.Children.Add(Bound(Command("Go back", m => m.NavigatePrev()), IsEnabledProperty, "SessionModel.CanGoBack"));
			buttons.Children.Add(Bound(Command("Go forward", m => m.NavigateNext()), IsEnabledProperty, "SessionModel.CanGoForward"));
			buttons.Children.Add(Command("Stop", m => m.RequestStop()));
			panel.Children.Add(buttons);
			return new ScrollViewer { Content = panel };
		}

		static T Bound<T>(T element, AvaloniaProperty property, string path) where T : Control
		{
			element.Bind(property, new Binding(path));
			return element;
		}

		Button Command(string text, Action<AiEditSession> action)
		{
			var button = new Button { Content = text, Margin = new Thickness(0, 0, 4, 0) };
			button.Click += (s, e) =>
			{
				var session = Model.SessionModel;
				if (session == null)
					return;
				try
				{
					action(session);
				}
				catch (Exception ex)
				{
					ErrorReporter.ShowError(this, ex);
				}
			};
			return button;
		}

		/// <summary>The prompt editor as the host of the prompt's completion popups.</summary>
		class CompletionHost : ICompletionPopupHost
		{
			readonly AdvancedEditorPresenter _Editor;
			public CompletionHost(AdvancedEditorPresenter editor) => _Editor = editor;
			public void ShowCompletionPopup(CompletionPopupRequest request) => _Editor.ShowCompletionPopup(request);
		}

		public class ModelImpl : ToolWindowModelBase, IToolWindow2, IFocusAware
		{
			readonly AIEditingEngine _Engine;
			AiEditSession _Session;

			public ModelImpl(AIEditingEngine engine, object control) : base(ErrorReporter.CreateChild(engine.SystematicNode, "AdvancedLinearSessionWindow"))
			{
				_Engine = engine;
				Control = control;
				// Called once right away, so a session already active at construction is shown.
				_Engine.ActiveSessionChanged += OnActiveSessionChanged;
				OnActiveSessionChanged(null, null);
			}

			void OnActiveSessionChanged(object sender, EventArgs e) => SessionModel = (_Engine.ActiveSession as AiEditSession2)?.ChatPanel;

			public string Name => DefaultTitle;

			public object Icon => AIToolWindowType.AdvancedLinearSession;

			public object Control { get; }

			/// <summary>The chat panel of the active session; null while none is active.</summary>
			public AiEditSession SessionModel
			{
				get => _Session;
				set
				{
					if (_Session == value)
						return;
					if (_Session != null)
						_Session.Disposed -= OnSessionDisposed;
					_Session = value;
					if (_Session != null)
						_Session.Disposed += OnSessionDisposed;
					Notify(nameof(SessionModel));
					RequestActivation?.Invoke(this, EventArgs.Empty);
				}
			}

			void OnSessionDisposed(object sender, EventArgs e) => SessionModel = null;

			public event EventHandler TitleChanged;
			public event EventHandler RequestActivation;
			public event EventHandler RequestClose;

			public void OnFocusStateChanged(FocusState state)
			{
			}

			public override void Dispose()
			{
				_Engine.ActiveSessionChanged -= OnActiveSessionChanged;
				SessionModel = null;
				base.Dispose();
			}
		}
	}
}

/// <summary>The model of the "edit with AI" button an editor shows for its file.</summary>
public interface IEditButtonModel : IDisposable
{
	/// <summary>The button's control.</summary>
	object VisualElement { get; }

	/// <summary>Told (from a background thread) whether the file has errors, which adds the "fix errors" commands.</summary>
	void UpdateErrorPresenceFromBackgroundThread(bool hasErrors);
}
