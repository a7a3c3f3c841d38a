using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ObroVex.GUI.ToolWindows
{
	/// <summary>
	/// The window of the AI editing session (the engine's active session): what the last step did,
	/// the session's status, and the commands that drive it — run a step, go back, go forward,
	/// stop. It follows the engine's active session.
	/// </summary>
	public class AdvancedLinearSessionWindow : UserControl
	{
		public const string DefaultTitle = "AI Session";

		public ModelImpl Model { get; }

		public AdvancedLinearSessionWindow(AIEditingEngine engine)
		{
			Model = new ModelImpl(engine, this);
			DataContext = Model;
			Content = BuildView();
		}

		UIElement BuildView()
		{
			var panel = new StackPanel { Margin = new Thickness(4) };
			panel.Children.Add(Bound(new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.Bold }, TextBlock.TextProperty, "SessionModel.SummaryLine"));
			panel.Children.Add(Bound(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, "SessionModel.UsageLine"));
			panel.Children.Add(Bound(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, "SessionModel.StatusMessage"));
			panel.Children.Add(Bound(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, "SessionModel.IncomingEditWarning"));

			var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
			buttons.Children.Add(Command("Run step", m => m.StartStep()));
			buttons.Children.Add(Bound(Command("Go back", m => m.NavigatePrev()), IsEnabledProperty, "SessionModel.CanGoBack"));
			buttons.Children.Add(Bound(Command("Go forward", m => m.NavigateNext()), IsEnabledProperty, "SessionModel.CanGoForward"));
			buttons.Children.Add(Command("Stop", m => m.RequestStop()));
			panel.Children.Add(buttons);
			return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
		}

		static T Bound<T>(T element, DependencyProperty property, string path) where T : FrameworkElement
		{
			element.SetBinding(property, new Binding(path));
			return element;
		}

		Button Command(string text, Action<AiEditSession> action)
		{
			var button = new Button { Content = text, Margin = new Thickness(0, 0, 4, 0), Padding = new Thickness(6, 1, 6, 1) };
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
