/*
 * Code-behind for a terminal tool window that routes keyboard, pointer, drag-and-drop and menu
 * events from its controls to a ModelImpl. Key presses from the command line, terminal presenter,
 * contents filter and directory list go through shared steps. Alt+key opens the contents filter,
 * shortcuts this panel does not consume go to a keyboard sink that exists only while the window is
 * visible, and the remaining keys go to model navigation. The command editor is enabled only while
 * the backend is not running a command, tracked through a PropertyChanged subscription made before
 * InitializeComponent. Many handlers pass exceptions to ProcessUnhandledException, while a few
 * discard them.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using DravidorDevTools.Documents;
using Dravidor.ObjectSystem.Keyboard;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.ComponentModel;
using Dravidor.ObjectSystem;
using System.IO;
using System.Linq;
using Avalonia.Automation;
using Dravidor;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
using System.Xml.Serialization;
using Avalonia;

namespace GardaTec.Terminal
{
	public partial class SmartTerminalToolWindow : UserControl
	{
		/// <summary>
		/// Registers the backend listener, builds the controls, attaches key handlers to the four
		/// input controls, enables context-menu items on opening, and ties the shortcut sink's
		/// lifetime to visibility.
		/// </summary>
		public SmartTerminalToolWindow(ModelImpl model)
		{
			Model = model;
			Model.TerminalBackend.PropertyChanged += TerminalBackend_PropertyChanged;

			InitializeComponent();
		
			this.txtCommandLine.AddHandler(KeyDownEvent, CommandLineEditor_PreviewKeyDown);
			this.txtTerminal.AddHandler(KeyDownEvent, TerminalPresenter_PreviewKeyDown);
			this.txtContentsFilter.AddHandler(KeyDownEvent, ContentsFilter_PreviewKeyDown);
			this.lstDirectoryItems.AddHandler(KeyDownEvent, DirectoryContents_PreviewKeyDown);

			// Each time the directory list's context menu opens, the item with automation id
			// OpenInEditor is enabled only when the selected suggestion is a File. Any failure
			// here is ignored so the menu still opens.
			lstDirectoryItems.ContextMenu.Opening += (e, a) =>
			{
				try
				{
					var m = lstDirectoryItems.ContextMenu;
					if(m != null)
					{
						foreach(var i in m.Items.OfType<MenuItem>())
						{
							if(AutomationProperties.GetAutomationId(i) == "OpenInEditor")
								i.Try(x =>
									x.IsEnabled = this.Model.DirectoryContents.SelectedItem?.Kind == SmartTerminalSuggestionKind.File
								);
						}
					}
				}
				catch
				{ }
			};

			// Every visibility change disposes the previous sink first, so at most one sink is
			// alive at a time, and a new one is created only when the window becomes visible.
			this.MonitorVisibility(b =>
			{
				_KeyboardShortcutSink?.Dispose();
				_KeyboardShortcutSink = null;

				if(b)
				{
					// The window's command scope routes the shortcuts this panel does not consume.
					_KeyboardShortcutSink = ((ISystematicNode)Model.SystematicNode)?.GetScope()?.CreateNativeKeyboardInputSink(Model);
				}

				model.IsVisible = b;
			});
		}

		/// <summary>
		/// CompleteCommand opens the completion popup and is not passed on to ProcessCommand. Every
		/// other command goes to the model.
		/// </summary>
		private void CommandLineEditor_RunCommand(object sender, CommandLineEditor.SpecialCommandEventArgs e)
		{
			try
			{
				if(e.Command == CommandLineEditor.CommandLineEditorCommand.CompleteCommand)
				{
					Model.ShowCompletionPopup(false);
					return;
				}
				Model.ProcessCommand(e);
			}
			catch(Exception ex)
			{
				this.ProcessUnhandledException(ex);
			}
		}

		TextBox txtDirectoryFilter, txtCommandFilter;

		KeyboardShortcutSink _KeyboardShortcutSink;

		/// <summary>
		/// True only when the directory contents panel is effectively visible and Alt is held with
		/// some other key. For example, Alt+F yields c = F, while pressing Alt alone yields false
		/// with c = 0.
		/// </summary>
		bool IsAltFilterKey(KeyEventArgs a, out PortableKeyCode c)
		{
			c = 0;
			if(!Model.DirectoryContents.IsEffectivelyVisible)
				return false;
			var pk = a.ToCachedEvent();
			if(((pk.ModifierKeys & PortableKeyModifiers.Alt) != 0) && pk.Key != PortableKeyCode.LeftAlt && pk.Key != PortableKeyCode.RightAlt)
			{
				c = pk.Key;
				return true;
			}
			return false;
		}
		/// <summary>
		/// Returns true whenever an Alt filter key was seen, even if the model left Handled false,
		/// so callers skip their own handling of that key.
		/// </summary>
		bool ProcessAltFilterKey(KeyEventArgs a, bool navigateWithControlModifier = true)
		{
			PortableKeyCode ch;
			if(IsAltFilterKey(a, out ch))
			{
				this.Model.DirectoryContents.ShowFilter = true;

				this.txtContentsFilter.Focus();
				a.Handled = this.Model.DirectoryContents.UpdateFilterFromAltKeyPress(this.txtContentsFilter, ch);
				return true;
			}
			return false;
		}
		/// <summary>
		/// Keys typed while the terminal output has focus are replayed into the command line when
		/// it is enabled. Otherwise they stay unhandled.
		/// </summary>
		private void TerminalPresenter_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if(this.Model.EnableCommandEditor)
			{
				this.txtCommandLine.FocusOnTextArea();
				e.Handled = this.txtCommandLine.ProcessSynthesizedEvent(e.ToCachedEvent());
			}
		}

		/// <summary>
		/// Order of precedence: Escape returns focus to the command line, Backspace goes up one
		/// directory without marking the key handled, then shortcuts, then Alt filter keys, and
		/// finally list navigation.
		/// </summary>
		private void DirectoryContents_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				if(e.Key == Key.Escape)
				{
					txtCommandLine.FocusOnTextArea();
					e.Handled = true;
				}
				else if(e.Key == Key.Back)
				{
					Model.NavigateDirectory(ModelImpl.NavigationCommand.Up);
				}
				else if(_KeyboardShortcutSink?.TryHandleShortcut((e.ToCachedEvent().ToGeneric()).ToGesture()) == true)
				{
					e.Handled = true;
				}
				else if(ProcessAltFilterKey(e, true))
				{ }
				else
					Model.ProcessNavigationKey(e, true);
			}
			catch(Exception ex)
			{
				this.ProcessUnhandledException(ex);
			}
		}

		/// <summary>
		/// The Alt filter is checked before anything else, so Alt+key from the command line also
		/// jumps into the contents filter.
		/// </summary>
		private void CommandLineEditor_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if(ProcessAltFilterKey(e, true))
				return;
			var ch = e.ToCachedEvent().ToGeneric();
			if(ch.ModifierKeys == PortableKeyModifiers.Ctrl)
			{
				if(ch.Key == PortableKeyCode.C || ch.Key == PortableKeyCode.Insert)
				{
					// Ctrl+C or Ctrl+Insert copies the terminal's selection only when the command
					// line document reports no valid selection after ClearSelection and the
					// terminal document has one. Otherwise the key continues below.
					if(!this.Model.CommandLineDocument.ClearSelection().TextSelection.IsValid && (this.txtTerminal.Document as EditorDocument5)?.GetSelection().HasSelection == true)
					{
						this.txtTerminal.CopyToClipboard(TerminalPresenter.TextCopyScope.Selection);
						e.Handled = true;
						return;
					}
				}
			}

			if(_KeyboardShortcutSink?.TryHandleShortcut((ch).ToGesture()) == true)
			{
				e.Handled = true;
				return;
			}

			// Escape first cancels an active search. Failing that, it clears a non-empty command
			// line when no completion is active, and otherwise cancels the completion.
			if(ch.Key == PortableKeyCode.Escape)
			{
				if(!string.IsNullOrEmpty(this.Model.TerminalBackend.SearchString))
				{
					CancelSearch();
					e.Handled = true;
				}
				else
				{
					if(this.Model.CommandLineDocument.Lines[0].Text.Length > 0 && !this.Model.IsCompletionActive)
					{
						this.Model.ReplaceCommandLine("");
						e.Handled = true;
					}
					else if(this.Model.IsCompletionActive)
					{
						this.Model.CancelCompletion();
						e.Handled = true;
					}
				}
			}

			// Reached only when no terminal selection was copied and the sink did not take the
			// gesture. Ctrl+C then empties the command line without marking the key handled.
			if(ch.Key == PortableKeyCode.C && ch.ModifierKeys == PortableKeyModifiers.Ctrl)
			{
				this.Model.ReplaceCommandLine("");
			}

			// While a command runs the editor is disabled, so every key reaching here is swallowed
			// and focus moves to the terminal.
			if(!this.Model.EnableCommandEditor)
			{
				txtTerminal.FocusOnTextArea();
				e.Handled = true;
			}
		}

		/// <summary>
		/// Shortcuts win first. Escape clears any filter text, hides the filter and returns focus
		/// to the list.
		/// </summary>
		private void ContentsFilter_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if(_KeyboardShortcutSink?.TryHandleShortcut((e.ToCachedEvent().ToGeneric()).ToGesture()) == true)
			{
				e.Handled = true;
				return;
			}
			else if(e.Key == Key.Escape)
			{
				if(!string.IsNullOrEmpty(Model.DirectoryContents.Filter))
					Model.DirectoryContents.Filter = null;
				Model.DirectoryContents.ShowFilter = false;
				this.lstDirectoryItems.Focus();
				e.Handled = true;
			}
			else if(ProcessAltFilterKey(e, false))
			{ }
			else if(Model.ProcessNavigationKey(e, false))
			{
				// If a navigation key caused the filter to be hidden, focus moves back to the list
				// so typing does not go into a hidden box.
				if(!Model.DirectoryContents.ShowFilter)
					this.lstDirectoryItems.Focus();
			}
		}

		/// <summary>
		/// Only IsRunningCommand is watched. The editor is disabled for the whole time a command is
		/// running.
		/// </summary>
		void TerminalBackend_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if(e.PropertyName == nameof(Model.TerminalBackend.IsRunningCommand))
				Model.EnableCommandEditor = !Model.TerminalBackend.IsRunningCommand;
		}

		private void GoToNextDir_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.NavigateDirectory(ModelImpl.NavigationCommand.NextDirectory);
			}
			catch(Exception ex)
			{
				this.ProcessUnhandledException(ex);
			}
		}

		private void GoUp_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.NavigateDirectory(ModelImpl.NavigationCommand.Up);
			}
			catch(Exception ex)
			{
				this.ProcessUnhandledException(ex);
			}
		}

		private void GoToPreviousDir_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.NavigateDirectory(ModelImpl.NavigationCommand.PreviousDirectory);
			}
			catch(Exception ex)
			{
				this.ProcessUnhandledException(ex);
			}
		}

		private void DirectoryFilter_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				Model.DirectoryDropDown.HandleKey(e.Key);
			}
			catch(Exception ex)
			{
				this.ProcessUnhandledException(ex);
			}
		}

		private void CommandFilter_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				Model.CommandDropDown.HandleKey(e.Key);
			}
			catch(Exception ex)
			{
				this.ProcessUnhandledException(ex);
			}
		}

		/// <summary>
		/// The filter text box is picked up when it loads. The comparison prevents a second KeyDown
		/// subscription when the same box raises Loaded again.
		/// </summary>
		private void DirectoryFilter_Loaded(object sender, RoutedEventArgs e)
		{
			if(sender is TextBox me && txtDirectoryFilter != me)
			{
				txtDirectoryFilter = me;
				me.AddHandler(KeyDownEvent, this.DirectoryFilter_PreviewKeyDown);
			}
		}

		private void CommandFilter_Loaded(object sender, RoutedEventArgs e)
		{
			if(sender is TextBox me && txtCommandFilter != me)
			{
				txtCommandFilter = me;
				me.AddHandler(KeyDownEvent, this.CommandFilter_PreviewKeyDown);
			}
		}

		private void CurrentDirectoryLabel_ChunkClicked(CurrentDirectoryLabel sender, ChunkClickedEventArgs e)
		{
			try
			{
				// The clicked path chunk becomes the new directory, keeping the current
				// directory's TargetID.
				Model.CurrentDirectory = new DocumentPath(e.Target, Model.CurrentDirectory.TargetID);
			}
			catch(Exception ex)
			{
				this.ProcessUnhandledException(ex);
			}
		}

		private void EditEnvironmentSets_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.EditEnvironmentSets();
			}
			catch(Exception ex)
			{
				this.ProcessUnhandledException(ex);
			}
		}

		private void ClearConsole_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.ClearConsole();
			}
			catch(Exception ex)
			{
				this.ProcessUnhandledException(ex);
			}
		}

		/// <summary>
		/// Only a drop of exactly one local file inserts a path, relative per the model's
		/// InsertRelativePath.
		/// </summary>
		private void FocusTrackingBorder_Drop(object sender, DragEventArgs e)
		{
			try
			{
				var file = GetSingleDroppedFile(e);
				if(file != null)
				{
					this.Model.InsertRelativePath(new DocumentPath(file, null, null));
				}
			}
			catch(Exception ex)
			{
				this.ProcessUnhandledException(ex);
			}
		}

		/// <summary>
		/// Link is offered for a single local file and None otherwise, matching what the Drop
		/// handler accepts.
		/// </summary>
		private void FocusTrackingBorder_DragEnter(object sender, DragEventArgs e)
		{
			if(GetSingleDroppedFile(e) != null)
				e.DragEffects = DragDropEffects.Link;
			else
				e.DragEffects = DragDropEffects.None;
		}

		/// <summary>The local path of the dropped file when exactly one file is dropped, else null.</summary>
		static string GetSingleDroppedFile(DragEventArgs e)
		{
			// Taking two items is enough to tell one file from many. For example, three dropped
			// files give an array of length 2 and therefore null. TryGetLocalPath can still return
			// null for a single item.
			var files = e.Data?.GetFiles()?.Take(2).ToArray();
			return files?.Length == 1 ? files[0].TryGetLocalPath() : null;
		}

		/// <summary>
		/// Focus is redirected to the command line only while the editor is enabled.
		/// </summary>
		private void txtTerminal_RedirectFocus(object sender, EventArgs e)
		{
			try
			{
				if(this.Model.EnableCommandEditor)
					this.txtCommandLine.FocusOnTextArea();
			}
			catch(Exception ex)
			{
				this.ProcessUnhandledException(ex);
			}
		}

		private void DirectoryContentsListBox_MouseDoubleClick(object sender, TappedEventArgs e)
		{
			try
			{
				// A double tap runs the list's selected suggestion, which is not necessarily the
				// item under the pointer.
				if(sender is ListBox lb)
					if(lb.SelectedItem is SmartTerminalSuggestion sts)
						Model.ExecuteItem(sts);
			}
			catch(Exception ex)
			{
				this.ProcessUnhandledException(ex);
			}
		}

		private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			try
			{
				if(e.AddedItems.Count == 1)
					if(sender is ListBox lb)
						lb.ScrollIntoView(e.AddedItems[0]);
			}
			catch {} //If the item is not present, e.g. when filtering
		}
		/// <summary>
		/// Failures are discarded silently here, unlike most handlers.
		/// </summary>
		private void OpenFileInEditor_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.OpenSelectionInEditor();
			}
			catch
			{ }
		}
		private void InsertName_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// With no selection, null is passed to InsertCommandLineChunk. Focus then returns
				// to the command line.
				Model.InsertCommandLineChunk(Model.DirectoryContents.SelectedItem?.Text);
				txtCommandLine.FocusOnTextArea();
			}
			catch
			{ }
		}

		private void ResetCommandHistory_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Reloads the history and leaves browsing mode so the drop-down shows the reloaded
				// list.
				Model.CommandHistory.Reload();
				Model.CommandDropDown.IsBrowsing = false;
			}
			catch(Exception ex)
			{
				this.ProcessUnhandledException(ex);
			}
		}

		private void CopySelection_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				txtTerminal.CopyToClipboard(TerminalPresenter.TextCopyScope.Selection);
			}
			catch(Exception ex)
			{
				this.ProcessUnhandledException(ex);
			}
		}

		private void CopyCurrentLine_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				txtTerminal.CopyToClipboard(TerminalPresenter.TextCopyScope.CurrentLine);
			}
			catch(Exception ex)
			{
				this.ProcessUnhandledException(ex);
			}
		}

		private void txtSearch_KeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				// Enter runs the search. Escape cancels it and moves focus to the command line, or
				// to the terminal while a command runs.
				if(e.Key == Key.Enter)
					txtTerminal.DoSearch(false);
				else if(e.Key == Key.Escape)
				{
					CancelSearch();
					if(Model.EnableCommandEditor)
						txtCommandLine.FocusOnTextArea();
					else
						txtTerminal.FocusOnTextArea();
				}
			}
			catch(Exception ex)
			{
				this.ProcessUnhandledException(ex);
			}
		}
		/// <summary>
		/// Clears the backend's search string and then reruns DoSearch so the presenter applies the
		/// cleared string.
		/// </summary>
		void CancelSearch()
		{
			Model.TerminalBackend.SearchString = null;
			this.txtTerminal.DoSearch(false);
		}

		private void GoToDocumentFolder_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.GoToDocumentFolder();
			}
			catch(Exception ex)
			{
				this.ProcessUnhandledException(ex);
			}
		}

		private void PasteDocumentPath_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.InsertDocumentPath();
			}
			catch(Exception ex)
			{
				this.ProcessUnhandledException(ex);
			}
		}

		private void EditCommandLine_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if(!Model.EnableCommandEditor)
					return;
				// The dialog is seeded with the first line of the command line. A null result,
				// which happens when no host is found or nothing is returned, leaves the line
				// unchanged.
				var m = new CommandLineEditorDialog.ModelImpl(Model, Model.CommandLineDocument.Lines[0].Text)
				{ };

				var q = AppHost.FindHost(this, true)?.ShowModel(m);
				if(q != null)
					Model.ReplaceCommandLine(q);
			}
			catch(Exception ex)
			{
				this.ProcessUnhandledException(ex);
			}
		}

		private void AddExeToPath_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.AddExecutableToPath();
			}
			catch(Exception ex)
			{
				this.ProcessUnhandledException(ex);
			}
		}

		private void ResetDirectoryHistory_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Same pattern as the command history reset, applied to directory history.
				Model.DirectoryHistory.Reload();
				Model.DirectoryDropDown.IsBrowsing = false;
			}
			catch(Exception ex)
			{
				this.ProcessUnhandledException(ex);
			}
		}
	}
}
