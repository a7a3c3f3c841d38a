/*
 * Shows the chats held by the engine's chat logger, in reverse of the logger's order, filters them
 * by title, and lists the messages of the selected chat, with the selected message's text shown in
 * a synchronized document. The control creates a ViewModel that owns all filter and selection
 * state. Each setter refreshes what depends on it: a title filter refilters chats, a chat
 * selection refilters its messages, and a message selection attaches the document. Chat updates
 * are followed only while the window is visible.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Dravidor;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Appearance;
using Dravidor.GUI.Portable.Controls.ControlDK;
using Dravidor.GUI.Portable.Controls.Syntax;
using Dravidor.GUI.Portable.Controls.ToolWindows;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.StyleManagement;
using Dravidor.GUI.Portable.ThemedMenu;
using System;
using System.Linq;
using static Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorPresenter;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable;

namespace ObroVex.GUI.ToolWindows
{
	public partial class AIDiagnosticsToolWindow : UserControl
	{
		private readonly AIService _Service;
		public const string DefaultTitle = "AI Diagnostics";
		public AIDiagnosticsToolWindow(XqEngine engine)
		{
			// The model is built before the service, and its constructor already computes the
			// first chat list.
			Model = new ViewModel(engine, this);
			InitializeComponent();
			_Service = new AIService(this);
			// Visibility changes go to Model.OnIsVisibleChanged, which follows or stops following
			// chat updates.
			PortableSimpleControl.MonitorVisibility(this, Model.OnIsVisibleChanged);
		}

		public ViewModel Model { get; }

		private void DumpChat_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The clicked control's DataContext names the chat to dump; any other context does
				// nothing.
				if ((sender as Control)?.DataContext is ChatModel model)
				{
					var path = _Service.GetWorkbench()?.Window?.OpenFile(new FileOpenRequest(FileDialogType.SaveFile, "Save chat", "Chat files|*.txt")
					{
						DefaultExtension = ".txt",
					});
					// A null path, from a cancelled dialog or a missing workbench or window, skips
					// the dump.
					if (path != null)
						model.Dump(path);
				}
			}
			catch (Exception ex)
			{
				// Failures in the dialog or the dump are passed to the service's error report
				// instead of escaping the click handler.
				_Service.ReportError(ex);
			}
		}

		/// <summary>
		/// Flags let ApplyFilters recompute one list or both in one call, for example Chat |
		/// Message = 3.
		/// </summary>
		[Flags]
		public enum FilterFlags
		{
			Chat = 1,
			Message = 2,
		}

		#region VM
		public class ViewModel : QuestManagedToolWindow, INotifyingObject
		{
			private readonly XqEngine _Engine;
			private readonly DKSynchronizer _Synchronizer;
			private ChatModel[] _FilteredChats;
			private ChatModel _SelectedChat;
			private string _TextFilter;
			private ChatModel.MessageModel[] _FilteredMessages;
			private ChatModel.MessageModel _SelectedMessage;
			private string _MessageFilter;
			private bool _IsVisible;
			public PresentableDocument PresentableDocument => _Synchronizer.Document;
			public ChatModel[] FilteredChats
			{
				get => _FilteredChats;
				private set
				{
					_FilteredChats = value;
					OnPropertyChanged(nameof(FilteredChats));
				}
			}
			public ChatModel SelectedChat
			{
				get => _SelectedChat;
				set
				{
					_SelectedChat = value;
					OnPropertyChanged(nameof(SelectedChat));
					// Clearing the message filter refilters the new chat's messages, and the last
					// of them is then selected; with five matches the fifth is chosen.
					MessageFilter = null;
					ApplyFilters(FilterFlags.Message);
					SelectedMessage = FilteredMessages?.LastOrDefault();
				}
			}
			public string TextFilter
			{
				get => _TextFilter;
				set
				{
					_TextFilter = value;
					OnPropertyChanged(nameof(TextFilter));
					ApplyFilters(FilterFlags.Chat);
				}
			}
			private void ApplyFilters(FilterFlags flags)
			{
				// A null or empty filter keeps every chat; otherwise the title must contain the
				// filter, ignoring case, so "err" matches "Error log". A chat with a null title
				// fails, because null >= 0 is false.
				if (0 != (flags & FilterFlags.Chat))
					FilteredChats = _Engine.ChatLogger.Chats?.Reverse()?.ArrayWhere(y => string.IsNullOrEmpty(_TextFilter) || y.Title?.IndexOf(_TextFilter, StringComparison.OrdinalIgnoreCase) >= 0);
				// Messages are refiltered only while a chat is selected.
				if (0 != (flags & FilterFlags.Message) && SelectedChat != null)
					FilteredMessages = SelectedChat?.Messages?.ArrayWhere(aa => string.IsNullOrEmpty(MessageFilter) || aa.Title?.IndexOf(MessageFilter, StringComparison.OrdinalIgnoreCase) >= 0);
			}
			public ChatModel.MessageModel[] FilteredMessages
			{
				get => _FilteredMessages;
				private set
				{
					_FilteredMessages = value;
					OnPropertyChanged(nameof(FilteredMessages));
				}
			}
			public ChatModel.MessageModel SelectedMessage
			{
				get => _SelectedMessage;
				set
				{
					_SelectedMessage = value;
					OnPropertyChanged(nameof(SelectedMessage));
					AttachToMessage();
				}
			}
			public string MessageFilter
			{
				get => _MessageFilter;
				set
				{
					_MessageFilter = value;
					OnPropertyChanged(nameof(MessageFilter));
					ApplyFilters(FilterFlags.Message);
				}
			}
			public ViewModel(XqEngine engine, object control) : base(engine.SystematicNode.CreateSubnodeOrGetExisting(nameof(AIDiagnosticsToolWindow)))
			{
				_Engine = engine;
				Control = control;
				_Synchronizer = new DKSynchronizer(this, engine.DKInvoker);
				ApplyFilters(FilterFlags.Chat);
			}

			public string Name => DefaultTitle;
			public object Icon => AIToolWindowType.Diagnostics;
			public object Control { get; }
			public event EventHandler TitleChanged, RequestActivation, RequestClose;

			/// <summary>
			/// On show, the handler runs at once so updates made while hidden are picked up; on
			/// hide it is detached.
			/// </summary>
			public void OnIsVisibleChanged(bool isVisible)
			{
				_IsVisible = isVisible;
				if (isVisible)
				{
					_Engine.ChatLogger.ChatsUpdated += ChatLogger_ChatsUpdated;
					ChatLogger_ChatsUpdated(null, null);
				}
				else
					_Engine.ChatLogger.ChatsUpdated -= ChatLogger_ChatsUpdated;
				AttachToMessage();
			}

			private void AttachToMessage()
			{
				// The document follows a message only while the window is visible and a message is
				// selected.
				if (_IsVisible && _SelectedMessage != null)
					_Synchronizer.AttachToBufferChangesIfNeeded(_SelectedMessage.Buffer, _SelectedMessage.Text);
			}

			private void ChatLogger_ChatsUpdated(object sender, EventArgs e)
			{
				// The refresh is queued on the engine's invoker. Clearing TextFilter refilters the
				// chats, and selecting the first chat cascades into the message list and message
				// selection.
				_Engine.DKInvoker.BeginInvoke(() =>
				{
					TextFilter = null;
					ApplyFilters(FilterFlags.Chat);
					SelectedChat = FilteredChats?.FirstOrDefault();
				});
			}

			public void OnFocusStateChanged(FocusState isHavingFocus)
			{
			}
		}
		#endregion
	}
}
