/*
 * Tool window that lists recorded AI chat sessions and their messages, filters both by title text,
 * and shows the selected message in a document view. The view model reads sessions from the
 * engine's DebugRequestHandler snapshot in reverse order, and it subscribes to SessionsChanged
 * only while the window is visible. Selecting a chat clears the message filter and selects that
 * chat's last unhidden message. Selecting a message hands its buffer and text to a
 * MessageSynchronizer, but only while the window is visible. A button on each chat item saves that
 * chat to a file the user picks.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dravidor;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls;
using Dravidor.GUI.Portable.Services;
using DravidorDevTools.Parsing;
using Dravidor.GUI.Portable.Abstractions;
using System.Diagnostics.CodeAnalysis;

namespace ObroVex.GUI.ToolWindows
{
	/// <summary>
	/// Interaction logic for AIDiagnosticsToolWindow.xaml
	/// </summary>

#pragma warning disable WPF0041 //Set mutable dependency properties using SetCurrentValue https://github.com/DotNetAnalyzers/WpfAnalyzers/issues/107
	public partial class AIDiagnosticsToolWindow : UserControl
	{
		public const string DefaultTitle = "AI Diagnostics";
		readonly ErrorReporter3 _Service;

		/// <summary>
		/// Bit values that ApplyFilters tests separately, so Chat | Message recomputes both lists.
		/// </summary>
		public enum FilterFlags
		{
			Chat = 1,
			Message = 2,
		}

		public AIDiagnosticsToolWindow(AIEditingEngine engine)
		{
			Model = new ViewModel(engine, this);
			this.InitializeComponent();
			_Service = new ErrorReporter3(this);
			// Visibility drives both the event subscription and message attaching. The cast holds
			// because IsVisible is a bool property.
			IsVisibleChanged += (s, e) => Model.OnIsVisibleChanged((bool)e.NewValue);
		}

		public ViewModel Model { get; }

		void DumpChat_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The button's DataContext is the chat item it was templated for; any other sender
				// is ignored.
				var chat = (sender as FrameworkElement)?.DataContext as ChatController.ChatModel;
				if (chat == null)
					return;
				var path = _Service.QueryFileName(new FileDialogOptions(FileDialogType.Save, "Save chat", "Chat files|*.txt") { DefaultExtension = ".txt" });
				// A null path means the save dialog was cancelled.
				if (path == null)
					return;
				chat.Dump(path);
			}
			catch (Exception ex)
			{
				_Service.ReportException(ex);
			}
		}

		public partial class ViewModel : ToolWindowModelBase, IToolWindow2, IFocusAware
		{
			readonly AIEditingEngine _Engine;
			readonly MessageSynchronizer _Synchronizer;
			ChatController.ChatModel[] _FilteredChats;
			ChatController.ChatModel _SelectedChat;
			ChatController.ChatModel.MessageModel[] _FilteredMessages;
			ChatController.ChatModel.MessageModel _SelectedMessage;
			string _TextFilter, _MessageFilter;
			bool _IsVisible;

			public DocumentCore PresentableDocument { get => _Synchronizer.Document; }
			public ChatController.ChatModel[] FilteredChats
			{
				get { return _FilteredChats; }
				private set { _FilteredChats = value; Notify("FilteredChats"); }
			}

			public ChatController.ChatModel SelectedChat
			{
				get { return _SelectedChat; }
				set
				{
					_SelectedChat = value;
					Notify("SelectedChat");
					// The MessageFilter setter already recomputes the message list for the new
					// chat. The message selected afterwards is therefore the last unhidden
					// message, with no title filter applied.
					MessageFilter = null;
					ApplyFilters(FilterFlags.Message);
					SelectedMessage = FilteredMessages?.LastOrDefault();
				}
			}

			public string TextFilter
			{
				get { return _TextFilter; }
				set
				{
					_TextFilter = value;
					Notify("TextFilter");
					ApplyFilters(FilterFlags.Chat);
				}
			}

			void ApplyFilters(FilterFlags what)
			{
				// A null snapshot leaves FilteredChats null. An empty filter keeps every chat;
				// otherwise Title must contain the filter, ignoring case, and chats with a null
				// Title are dropped. For example, the filter "reg" keeps "Regex fix".
				if((what& FilterFlags.Chat) != 0)
					FilteredChats = _Engine.DebugRequestHandler.SessionSnapshot?.Reverse().ArrayWhere(y => string.IsNullOrEmpty(_TextFilter) || y.Title?.IndexOf(_TextFilter, StringComparison.OrdinalIgnoreCase)>=0);
				// With no chat selected, the previous message list stays. Hidden messages are
				// excluded whatever the filter is.
				if ((what & FilterFlags.Message) != 0 && SelectedChat != null)
					FilteredMessages = SelectedChat?.Messages?.ArrayWhere(ac => !ac.IsHidden && (string.IsNullOrEmpty(MessageFilter) || ac.Title?.IndexOf(MessageFilter, StringComparison.OrdinalIgnoreCase) >= 0));
			}

			public ChatController.ChatModel.MessageModel[] FilteredMessages { get => _FilteredMessages;
				private set
				{
					_FilteredMessages = value;
					Notify("FilteredMessages");
				}
			}

			public ChatController.ChatModel.MessageModel SelectedMessage
			{
				get { return _SelectedMessage; }
				set
				{
					_SelectedMessage = value;
					Notify("SelectedMessage");
					AttachToMessage();
				}
			}

			void AttachToMessage()
			{
				// Nothing is pushed while the window is hidden; OnIsVisibleChanged calls this
				// again when the window shows.
				if (_IsVisible && _SelectedMessage != null)
					_Synchronizer.Activate(_SelectedMessage.Buffer, _SelectedMessage.Text);
			}

			public string MessageFilter
			{
				get { return _MessageFilter; }
				set
				{
					_MessageFilter = value; Notify("MessageFilter");
					ApplyFilters(FilterFlags.Message);
				}
			}

			/// <summary>The window's node in the command system (the scope given to the base).</summary>
			public SystematicScope SystematicNode => Scope;

			public ViewModel(AIEditingEngine engine, object ctl) : base(ErrorReporter.CreateChild(engine.SystematicNode, "AIDiagnosticsToolWindow"))
			{
				_Engine = engine;
				Control = ctl;
				_Synchronizer = new MessageSynchronizer(this, engine.Services, false);
				ApplyFilters(FilterFlags.Chat);
			}

			public string Name => DefaultTitle;

			public object Icon => AIToolWindowType.Diagnostics;

			public object Control { get; }

			public event EventHandler TitleChanged;
			public event EventHandler RequestActivation;
			public event EventHandler RequestClose;

			public void OnIsVisibleChanged(bool val)
			{
				_IsVisible = val;
				if (val)
				{
					// The immediate call loads the current sessions, because changes made while
					// the window was hidden were not observed.
					_Engine.DebugRequestHandler.SessionsChanged += ChatLogger_ChatsUpdated;
					ChatLogger_ChatsUpdated(null, null);
				}
				else
					_Engine.DebugRequestHandler.SessionsChanged -= ChatLogger_ChatsUpdated;
				AttachToMessage();
			}

			void ChatLogger_ChatsUpdated(object sender, EventArgs e)
			{
				// The refresh is posted through the engine services at normal priority instead of
				// running inside the event. It clears the text filter and selects the first listed
				// chat.
				_Engine.Services.Async(() =>
				{
					TextFilter = null;
					ApplyFilters(FilterFlags.Chat);
					SelectedChat = FilteredChats?.FirstOrDefault();
				}, DispatchPriority.Normal);
			}
			public void OnFocusStateChanged(FocusState change)
			{
			}
		}
	}
}
