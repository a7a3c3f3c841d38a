/*
 * Backs the smart terminal tool window with view models. DropdownModelBase merges recorded history
 * with built-in project artifacts into a filterable list, and DirectoryHistoryModel and
 * CommandHistoryModel differ only in the text they show per entry. DirectoryContentsModel fetches
 * a sorted listing of the current directory on a background task and filters and selects within it
 * on the GUI thread. ModelImpl creates these models and routes committed dropdown entries to
 * directory changes, command starts or command-line replacement. AttachInnerModel must be called
 * before browsing starts, and the directory panel only fetches while it is effectively visible.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Dravidor.AI;
using Dravidor.ConsoleUI;
using Dravidor.Core.Tasks;
using Dravidor.Core.Tools;
using Dravidor.HTMLUI;
using Dravidor.ObjectSystem;
using Dravidor.ObjectSystem.Keyboard;
using Dravidor.ObjectSystem.Text;
using GardaTec.Sours.Build;
using DravidorDevTools.Commands;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Document;
using DravidorDevTools.Editor.Interfaces;
using DravidorDevTools.Documents;
using DravidorPortableGUI;
namespace GardaTec.Terminal
{
	public partial class SmartTerminalToolWindow : UserControl
	{
		/// <summary>
		/// Holds the node list for one dropdown; nodes are rebuilt from the attached history each
		/// time browsing starts.
		/// </summary>
		public abstract class DropdownModelBase<T> : NotifyPropertyChangedImpl where T : EquatableObjectBase<T>
		{
			/// <summary>
			/// Wraps one entry for display; project-level artifacts show their Name, and the
			/// formatted entry text appears as a suffix.
			/// </summary>
			public class Node : NotifyPropertyChangedImpl
			{
				private readonly DropdownModelBase<T> _Model;

				public T InnerNode;

				/// <summary>
				/// Only project-level artifacts count as fixed; plain history entries do not.
				/// </summary>
				public bool IsFixed => InnerNode is ProjectLevelSmartTerminalContext.IProjectLevelArtifact;

				public ProjectLevelSmartTerminalContext.BuildArtifactIcon Icon => (InnerNode as ProjectLevelSmartTerminalContext.IProjectLevelArtifact)?.Icon ?? ProjectLevelSmartTerminalContext.BuildArtifactIcon.None;

				public string Suffix
				{
					get
					{
						// The suffix exists only for artifacts that have a name, so ordinary
						// entries show their formatted text once without a duplicate in
						// parentheses.
						if ((InnerNode as ProjectLevelSmartTerminalContext.IProjectLevelArtifact)?.Name != null)
						{
							return " (" + _Model.FormatNode(InnerNode) + ")";
						}
						return null;
					}
				}

				public bool IsFavorite
				{
					get
					{
						return InnerNode.IsFavorite;
					}
					set
					{
						InnerNode.IsFavorite = value;
						OnPropertyChanged("IsFavorite");
					}
				}

				public Node(DropdownModelBase<T> model, T node)
				{
					_Model = model;
					InnerNode = node;
				}

				/// <summary>
				/// Filtering matches against this text, so a named artifact is found by its name
				/// and not by its suffix.
				/// </summary>
				public override string ToString()
				{
					if ((InnerNode as ProjectLevelSmartTerminalContext.IProjectLevelArtifact)?.Name != null)
					{
						return (InnerNode as ProjectLevelSmartTerminalContext.IProjectLevelArtifact).Name;
					}
					return _Model.FormatNode(InnerNode);
				}
			}

			private string _Title;

			private Node[] _FilteredNodes;

			private string _Filter;

			private Node[] _Nodes;

			private Node _SelectedNode;

			private bool _IsBrowsing;

			private CommandHistory.WeakModel<T> _InnerModel;

			private T[] _BuiltInArtifacts;

			public string Title
			{
				get
				{
					return _Title;
				}
				set
				{
					_Title = value;
					OnPropertyChanged("Title");
				}
			}

			public Node[] FilteredNodes
			{
				get
				{
					return _FilteredNodes;
				}
				private set
				{
					_FilteredNodes = value;
					OnPropertyChanged("FilteredNodes");
				}
			}

			public string Filter
			{
				get
				{
					return _Filter;
				}
				set
				{
					_Filter = value;
					OnPropertyChanged("Filter");
					// Keeps nodes whose display text contains the filter, ignoring case; a null or
					// empty filter keeps every node. This reads _Nodes, which IsBrowsing fills.
					FilteredNodes = _Nodes.Where((Node x) => string.IsNullOrEmpty(value) || x.ToString().IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
					// A non-empty filter moves the selection to the first match through the field,
					// so CommitEntry is not raised. Clearing the filter leaves the previous
					// selection in place.
					if (!string.IsNullOrEmpty(value))
					{
						_SelectedNode = FilteredNodes.FirstOrDefault();
						OnPropertyChanged("SelectedNode");
					}
				}
			}

			public Node SelectedNode
			{
				get
				{
					return _SelectedNode;
				}
				// Assigning a node commits it at once and closes the dropdown; assigning null only
				// clears the selection.
				set
				{
					_SelectedNode = value;
					OnPropertyChanged("SelectedNode");
					if (SelectedNode != null)
					{
						this.CommitEntry?.Invoke(SelectedNode.InnerNode);
						IsBrowsing = false;
					}
				}
			}

			public bool IsBrowsing
			{
				get
				{
					return _IsBrowsing;
				}
				set
				{
					_IsBrowsing = value;
					// Orders the list as built-ins, then favorites, then other entries, each group
					// in its original order. For history [a, b*, c] (b favorite) and built-ins [X,
					// Y], the list grows as c, a, b, Y, X and the final Reverse gives X, Y, b, a,
					// c.
					if (value)
					{
						T[] array = _InnerModel.CopyList();
						List<T> list = new List<T>();
						for (int index = array.Length - 1; index >= 0; index--)
						{
							if (!array[index].IsFavorite)
							{
								list.Add(array[index]);
							}
						}
						for (int index = array.Length - 1; index >= 0; index--)
						{
							if (array[index].IsFavorite)
							{
								list.Add(array[index]);
							}
						}
						list.AddRange(_BuiltInArtifacts?.Reverse() ?? Array.Empty<T>());
						list.Reverse();
						_Nodes = list.ArraySelect((T a) => new Node(this, a));
						// Resets the filter so every freshly built node is visible.
						Filter = null;
					}
					OnPropertyChanged("IsBrowsing");
				}
			}

			protected abstract string FormatNode(T node);

			/// <summary>
			/// Must run before IsBrowsing is set to true, which copies the list from this model.
			/// The built-ins are copied into an array, and null means there are none.
			/// </summary>
			public void AttachInnerModel(CommandHistory.WeakModel<T> model, IEnumerable<T> builtInArtifacts)
			{
				_InnerModel = model;
				_BuiltInArtifacts = builtInArtifacts?.ToArray();
			}

			public event Action<T> CommitEntry;

			/// <summary>
			/// Escape first clears a non-empty filter and only closes the dropdown on a second
			/// press. Return commits the selected node, if any, and closes. Up and Down move the
			/// selection without committing.
			/// </summary>
			public void HandleKey(Key portableKey)
			{
				if (portableKey == Key.Escape)
				{
					if (!string.IsNullOrEmpty(Filter))
					{
						Filter = null;
					}
					else
					{
						IsBrowsing = false;
					}
				}
				else if (portableKey == Key.Return)
				{
					if (SelectedNode != null)
					{
						this.CommitEntry?.Invoke(SelectedNode.InnerNode);
					}
					IsBrowsing = false;
				}
				else if (portableKey == Key.Up)
				{
					MoveSelection(-1);
				}
				else if (portableKey == Key.Down)
				{
					MoveSelection(1);
				}
			}

			/// <summary>
			/// Clamps the new index to the filtered list. With 3 nodes and index 2 selected, Down
			/// gives 3, which clamps to 2. Up at index 0 gives -1, which clamps to 0. The field is
			/// written directly, so moving never commits.
			/// </summary>
			private void MoveSelection(int delta)
			{
				if (FilteredNodes.IsNullOrEmpty())
				{
					return;
				}
				int? currentIndex = FilteredNodes?.IndexOf((Node q) => q == SelectedNode);
				int newIndex = currentIndex ?? (-1);
				newIndex += delta;
				if (newIndex >= FilteredNodes.Length)
				{
					newIndex = FilteredNodes.Length - 1;
				}
				if (newIndex < 0)
				{
					newIndex = 0;
				}
				_SelectedNode = FilteredNodes.TryGet(newIndex);
				OnPropertyChanged("SelectedNode");
			}
		}

		public class DirectoryHistoryModel : DropdownModelBase<SmartTerminalPreferences.DirectoryHistoryEntry>
		{
			/// <summary>
			/// Directory entries display and filter by their full path.
			/// </summary>
			protected override string FormatNode(SmartTerminalPreferences.DirectoryHistoryEntry node)
			{
				return node.Path.FullPath;
			}
		}

		public class CommandHistoryModel : DropdownModelBase<SmartTerminalPreferences.CommandHistoryEntry>
		{
			/// <summary>
			/// Command entries display and filter by their command line.
			/// </summary>
			protected override string FormatNode(SmartTerminalPreferences.CommandHistoryEntry node)
			{
				return node.CommandLine;
			}
		}

		/// <summary>
		/// Model for the directory contents side panel. It keeps an unfiltered listing fetched for
		/// the current directory and an Items view narrowed by Filter, and it restores a sensible
		/// selection after each change.
		/// </summary>
		public class DirectoryContentsModel : NotifyPropertyChangedImpl, IDisposable
		{
			private SmartTerminalSuggestion[] _Items;

			private SmartTerminalSuggestion _SelectedItem;

			/// <summary>
			/// The unfiltered listing; null means it must be fetched again before anything can be
			/// shown.
			/// </summary>
			private SmartTerminalSuggestion[] _FetchedItems;

			private DocumentPath _CurrentDirectory;

			/// <summary>
			/// Used after moving to a parent directory to preselect the folder that was just left.
			/// </summary>
			private DocumentPath _PreviousDirectory;

			private readonly SmartTerminalWindowModel _Target;

			private IGUIService _GuiService;

			private readonly PreferencesStore<GlobalSmartTerminalPreferences> _Preferences;

			private IRunningTask _UpdateTask;

			private bool _IsTemporarilyHidden;

			private bool _ShowFilter;

			private string _Filter;

			private string _ErrorText;

			public SmartTerminalSuggestion[] Items
			{
				get
				{
					return _Items;
				}
				private set
				{
					_Items = value;
					OnPropertyChanged("Items");
				}
			}

			public SmartTerminalSuggestion SelectedItem
			{
				get
				{
					return _SelectedItem;
				}
				set
				{
					_SelectedItem = value;
					OnPropertyChanged("SelectedItem");
				}
			}

			public DirectoryContentsModel(SmartTerminalWindowModel target, IGUIService guiService)
			{
				_Target = target;
				_GuiService = guiService;
				_Preferences = target.GlobalPreferences;
			}

			public bool ShowNormally
			{
				get
				{
					// Persisted in global preferences; false when no preferences value exists.
					return _Preferences.Value?.ShowDirectoryContentsPanel ?? false;
				}
				set
				{
					_Preferences.MarkUnsaved().ShowDirectoryContentsPanel = value;
					OnPropertyChanged("ShowNormally");
					UpdateOperation();
					ApplyVisibility();
				}
			}

			public bool IsTemporarilyHidden
			{
				get
				{
					return _IsTemporarilyHidden;
				}
				set
				{
					_IsTemporarilyHidden = value;
					OnPropertyChanged("IsTemporarilyHidden");
					// Dropping the listing forces a fresh fetch when the panel becomes visible
					// again.
					_FetchedItems = null;
					ApplyVisibility();
				}
			}

			private void ApplyVisibility()
			{
				OnPropertyChanged("EffectiveColumnSize");
				OnPropertyChanged("IsEffectivelyVisible");
				UpdateOperation();
			}

			public bool ShowFilter
			{
				get
				{
					return _ShowFilter;
				}
				set
				{
					if (value != _ShowFilter)
					{
						_ShowFilter = value;
						OnPropertyChanged("ShowFilter");
					}
				}
			}

			public string Filter
			{
				get
				{
					return _Filter;
				}
				set
				{
					_Filter = value;
					OnPropertyChanged("Filter");
					ApplyFilter();
				}
			}

			public bool IsEffectivelyVisible => ShowNormally && !IsTemporarilyHidden;

			public GridLength EffectiveColumnSize
			{
				get
				{
					if (!IsEffectivelyVisible)
					{
						return new GridLength(0.0);
					}
					// A width of 0 collapses the column while the panel is hidden; otherwise the
					// stored width is used, or 300 pixels if none is stored.
					return new GridLength(_Preferences.Value?.DirectoryContentsPanelSize ?? 300);
				}
				set
				{
					// Only pixel widths set while visible are stored, so the collapsed 0 and star
					// sizes never overwrite the saved width. The notification is raised in every
					// case so the binding reads the effective value back.
					if (IsEffectivelyVisible && value.GridUnitType == GridUnitType.Pixel)
					{
						_Preferences.MarkUnsaved().DirectoryContentsPanelSize = (int)value.Value;
					}
					OnPropertyChanged("EffectiveColumnSize");
				}
			}

			/// <summary>
			/// Remembers the old directory for selection restore and clears the listing so the next
			/// fetch targets the new one.
			/// </summary>
			public void UpdateDirectory(DocumentPath newDir)
			{
				_PreviousDirectory = _CurrentDirectory;
				_CurrentDirectory = newDir;
				_FetchedItems = null;
				UpdateOperation();
			}

			public string ErrorText
			{
				get
				{
					return _ErrorText;
				}
				private set
				{
					_ErrorText = value;
					OnPropertyChanged("ErrorText");
				}
			}

			/// <summary>
			/// Fetches nothing while the panel is hidden, when no provider exists for the
			/// directory, when a listing is already held, or when the directory is invalid.
			/// </summary>
			private void UpdateOperation()
			{
				SmartTerminalSuggestionsProvider smartTerminalSuggestionsProvider = _Target.GetProvider(_CurrentDirectory);
				if (!IsEffectivelyVisible || smartTerminalSuggestionsProvider == null)
				{
					return;
				}
				if (_FetchedItems != null)
				{
					return;
				}
				// A fetch already in flight is cancelled and restarted for the current directory.
				if (_UpdateTask?.IsRunning == true)
				{
					_UpdateTask.Cancel();
				}
				DocumentPath dir = _CurrentDirectory;
				if (!dir.IsValid)
				{
					return;
				}
				_UpdateTask?.Cancel();
				// The listing is null at this point, so clearing the filter also empties Items
				// until the fetch completes.
				Filter = null;
				ShowFilter = false;
				string newSel = null;
				try
				{
					// Going up one level preselects the child that was left: moving from /a/b to
					// /a selects "b". Path errors, such as an unset previous directory, only skip
					// the preselection.
					if (Path.GetDirectoryName(_PreviousDirectory.FullPath) == _CurrentDirectory.FullPath)
					{
						newSel = Path.GetFileName(_PreviousDirectory.FullPath);
					}
				}
				catch
				{
				}
				ErrorText = null;
				_UpdateTask = _GuiService.GetApplicationTaskHub().CreateTask(delegate(ITaskProgressManager progress)
				{
					try
					{
						// Sorts directories before other kinds, and each group by text ignoring
						// case.
						SmartTerminalSuggestion[] newItems = (from m in smartTerminalSuggestionsProvider.GatherSuggestions(new SmartTerminalTransientInputFilter
						{
							CancellationToken = progress,
							DirectoryContext = dir,
							Mode = SmartTerminalSuggestionMode.DirectoryListing
						})
							orderby (!(m.Kind == SmartTerminalSuggestionKind.Directory)) ? 1 : 0
							select m).ThenBy((SmartTerminalSuggestion q) => q.Text, StringComparer.OrdinalIgnoreCase).ToArray();
						try
						{
							// ".." is added except at a root, where GetDirectoryName yields
							// nothing.
							if (!string.IsNullOrEmpty(Path.GetDirectoryName(dir.FullPath)))
							{
								newItems = DataExtensions.PrependSlow(newItems, new SmartTerminalSuggestion("..", SmartTerminalSuggestionKind.Directory, null)).ToArray();
							}
						}
						catch
						{
						}
						// Drops the result if the directory changed while this fetch ran, so a
						// slow listing cannot replace a newer one.
						if (!string.Equals(dir.FullPath, _CurrentDirectory.FullPath))
						{
							return;
						}
						_FetchedItems = newItems;
						// Items and SelectedItem drive bindings, so they are updated on the GUI
						// thread.
						_GuiService.GetApplicationTaskHub().ExecuteOnGUIThread(delegate
						{
							ApplyFilter(newSel);
						}, GUIExecutionMode.Default);
					}
					catch (Exception ex)
					{
						// A failed fetch leaves the listing null and shows the exception message
						// in ErrorText.
						ErrorText = ex.Message;
					}
				}, null);
			}

			/// <summary>
			/// Chooses the selection in this order: the explicit name, the previous selection if it
			/// survived the filter, the first item whose text starts with the filter, and otherwise
			/// the first item. With filter "sr", both "src" and "usr" stay, and the prefix rule
			/// picks "src".
			/// </summary>
			private void ApplyFilter(string explicitSelection = null)
			{
				SmartTerminalSuggestion smartTerminalSuggestion = _SelectedItem;
				SelectedItem = null;
				string filter = _Filter;
				if (string.IsNullOrEmpty(filter))
				{
					Items = _FetchedItems;
				}
				else
				{
					Items = _FetchedItems?.Where((SmartTerminalSuggestion e) => e.Text.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1).ToArray();
				}
				if (explicitSelection != null)
				{
					SelectedItem = (Items?.FirstOrDefault((SmartTerminalSuggestion @as) => @as.Text == explicitSelection) ?? Items?.FirstOrDefault());
				}
				else if (Items?.Contains(smartTerminalSuggestion) == true)
				{
					SelectedItem = smartTerminalSuggestion;
				}
				else
				{
					SelectedItem = ComputePrefixMatch(filter) ?? Items?.FirstOrDefault();
				}
			}

			private SmartTerminalSuggestion ComputePrefixMatch(string filter)
			{
				if (string.IsNullOrEmpty(filter))
				{
					return null;
				}
				return Items?.FirstOrDefault((SmartTerminalSuggestion e) => e.Text.StartsWith(filter, StringComparison.OrdinalIgnoreCase));
			}

			public void Dispose()
			{
				_UpdateTask?.Cancel();
			}

			/// <summary>
			/// Letters A to Z become lowercase characters computed from the key code; period and
			/// minus map to themselves; any other key yields '\0', meaning no character.
			/// </summary>
			private static char KeyToChar(PortableKeyCode key)
			{
				if (key >= PortableKeyCode.A && key <= PortableKeyCode.Z)
				{
					return (char)(97 + (key - 44));
				}
				switch (key)
				{
				case PortableKeyCode.OemPeriod:
					return '.';
				case PortableKeyCode.OemMinus:
					return '-';
				default:
					return '\0';
				}
			}

			/// <summary>
			/// Inserts the mapped character at the caret, clamped to the filter length. Filter "sc"
			/// with caret 1 and key R gives "src" with caret 2. Backspace deletes the character
			/// before the caret but still returns false; true is returned only when a character is
			/// inserted.
			/// </summary>
			public bool UpdateFilterFromAltKeyPress(TextBox hostBox, PortableKeyCode key)
			{
				char c = KeyToChar(key);
				if (c != 0)
				{
					string filterText = Filter ?? "";
					int caretIndex = hostBox.SelectionStart;
					if (caretIndex > filterText.Length)
					{
						caretIndex = filterText.Length;
					}
					if (caretIndex < 0)
					{
						caretIndex = 0;
					}
					Filter = filterText.Substring(0, caretIndex) + c + filterText.Substring(caretIndex);
					hostBox.SelectionStart = caretIndex + 1;
					return true;
				}
				if (key == PortableKeyCode.Back)
				{
					string filterText = Filter ?? "";
					int selectionStart = hostBox.SelectionStart;
					if (selectionStart > 0 && selectionStart <= filterText.Length)
					{
						Filter = filterText.Remove(selectionStart - 1, 1);
						hostBox.SelectionStart = selectionStart - 1;
					}
				}
				return false;
			}

			/// <summary>
			/// Index of the selected item, or 0 when there are no items.
			/// </summary>
			private int SelectionIndex => Items?.IndexOf((SmartTerminalSuggestion a) => a == _SelectedItem) ?? 0;

			/// <summary>
			/// Up, Down, Ctrl+Home and Ctrl+End move the selection with clamping. Ctrl+End uses
			/// int.MaxValue, which clamps to the last index, and Up at index 0 stays at 0. Returns
			/// true for any of these keys, even when the selection does not change.
			/// </summary>
			public bool ProcessDirectionKey(PortableKeyboard.KeyPressedEventArgs e, bool ctrl)
			{
				int? newIndex = null;
				SmartTerminalSuggestion[] array = Items;
				if (array == null)
				{
					return false;
				}
				if (e.Key == PortableKeyCode.Down)
				{
					newIndex = SelectionIndex + 1;
				}
				else if (e.Key == PortableKeyCode.Up)
				{
					newIndex = SelectionIndex - 1;
				}
				else if (e.Key == PortableKeyCode.Home && ctrl)
				{
					newIndex = 0;
				}
				else if (e.Key == PortableKeyCode.End && ctrl)
				{
					newIndex = int.MaxValue;
				}
				if (!newIndex.HasValue)
				{
					return false;
				}
				int? comparedIndex = newIndex;
				int limit = array.Length;
				if (comparedIndex.GetValueOrDefault() >= limit && comparedIndex.HasValue)
				{
					newIndex = array.Length - 1;
				}
				comparedIndex = newIndex;
				limit = 0;
				if (comparedIndex.GetValueOrDefault() < limit && comparedIndex.HasValue)
				{
					newIndex = 0;
				}
				SelectedItem = array.TryGet(newIndex.Value);
				return true;
			}
		}

		public partial class ModelImpl : NotifyPropertyChangedImpl, ISmartTerminalHost, ILayeredShortcutProvider, IDisposable, ISmartTerminalControlHost, ILoadAndSaveDocumentEx
		{
			private SmartTerminalToolWindow _Control;

			private CommandHistory _History;

			private EnvironmentWrapper[] _EnvironmentSets;

			private EnvironmentWrapper _SelectedEnvironmentSet;

			private bool _ShowNavigationPopup;

			private BuildProjectListViewModel[] _Projects;

			private BuildProjectListViewModel _SelectedProject;

			private string _LastMatchedSelection;

			private const string SavedEnvName = "Saved env";

			/// <summary>
			/// The built-in environment cannot be edited.
			/// </summary>
			private readonly EnvironmentWrapper _DefaultEnv = new EnvironmentWrapper(new NamedEnvironment
			{
				Name = "Default env"
			}, editable: false);

			private EnvironmentWrapper _CustomEnv;

			private DocumentPath _CurrentDirectory;

			private readonly SmartTerminalWindowModel _Target;

			private IGUIService _GUIService;

			private bool _IsVisible;

			private AutocompleteSession _CompletionSession;

			private bool _ProjectListUpdatePending;

			/// <summary>
			/// Backs the command-line editor; the constructor seeds it with one empty line.
			/// </summary>
			private TextDocument _InnerDocument = new TextDocument(null);

			private bool _EnableCommandEditor = true;

			public DirectoryHistoryModel DirectoryDropDown { get; } = new DirectoryHistoryModel();

			public CommandHistoryModel CommandDropDown { get; } = new CommandHistoryModel();

			public DirectoryContentsModel DirectoryContents { get; }

			public ICommandLineAnalyzer CommandAnalyzer { get; }

			public EnvironmentWrapper[] EnvironmentSets
			{
				get
				{
					return _EnvironmentSets;
				}
				private set
				{
					_EnvironmentSets = value;
					OnPropertyChanged("EnvironmentSets");
				}
			}

			public EnvironmentWrapper SelectedEnvironmentSet
			{
				get
				{
					return _SelectedEnvironmentSet;
				}
				set
				{
					_SelectedEnvironmentSet = value;
					OnPropertyChanged("SelectedEnvironmentSet");
				}
			}

			public bool EnableAggressiveCompletion
			{
				get
				{
					// Reads false when no global preferences exist. The setter raises change
					// notification even when there is nowhere to store the value.
					return _Target?.GlobalPreferences?.Value?.EnableAggressiveCompletion ?? false;
				}
				set
				{
					PreferencesStore<GlobalSmartTerminalPreferences> preferences = _Target?.GlobalPreferences;
					if (preferences != null)
					{
						preferences.MarkUnsaved().EnableAggressiveCompletion = value;
					}
					OnPropertyChanged("EnableAggressiveCompletion");
				}
			}

			public bool ShowNavigationPopup
			{
				get
				{
					return _ShowNavigationPopup;
				}
				set
				{
					_ShowNavigationPopup = value;
					OnPropertyChanged("ShowNavigationPopup");
				}
			}

			public void OpenSelectionInEditor()
			{
				// Resolves the selected entry's name against the current directory before opening
				// it.
				DocumentPath path = CurrentDirectory.CombineWithComponent(DirectoryContents.SelectedItem?.Text);
				_Target.OpenFile(path, null);
			}

			/// <summary>
			/// The inner document gets its single empty line before the edit subscription and the
			/// command-line document wrap it. A committed directory entry changes the current
			/// directory. A committed named command starts at once, while other command entries
			/// only replace the command-line text so it can be edited first.
			/// </summary>
			public ModelImpl(SmartTerminalWindowModel target, SmartTerminalNode systematicNode, IGUIService guiService)
			{
				_Target = target;
				_GUIService = guiService;
				_Target.SmartTerminalEvent += _Target_SmartTerminalEvent;
				SystematicNode = systematicNode;
				TerminalBackend = new PortableTerminalBackend(guiService.GetApplicationTaskHub());
				DirectoryContents = new DirectoryContentsModel(target, guiService);
				CommandAnalyzer = new CommandAnalyzerImpl(this);
				systematicNode.GetDomain()?.RegisterTransientTarget(systematicNode, new TerminalNavigationCommandTarget(this), CommandTargetPriority.Default);
				systematicNode.GetDomain()?.RegisterTransientTarget(systematicNode, new OtherTerminalCommandsTarget(this), CommandTargetPriority.Default);
				_InnerDocument.LoadLines(null, new DocumentLine[] { DocumentLine.FromText("", LineEndingType.None) });
				_InnerDocument.GetEditNotifier().Subscribe(OnDocumentEdited, EditNotificationDelay.Deferred);
				CommandLineDocument = new SmartTerminalCommandLineDocument(this, _InnerDocument, readOnly: false, null, null);
				_Control = new SmartTerminalToolWindow(this);
				DirectoryDropDown.CommitEntry += delegate(SmartTerminalPreferences.DirectoryHistoryEntry e)
				{
					SetCurrentDirectory(e.Path, true);
				};
				CommandDropDown.CommitEntry += delegate(SmartTerminalPreferences.CommandHistoryEntry i)
				{
					if (i is ProjectLevelSmartTerminalContext.NamedCommand namedCommand)
					{
						StartCommand(namedCommand.ToPortableCommand());
					}
					else
					{
						ReplaceCommandLine(i.CommandLine);
					}
				};
				UpdateProjectList();
			}

			/// <summary>
			/// Matches history entries by the command's invariant command line, searching a copy of
			/// the history; false when no history is attached.
			/// </summary>
			public bool IsFavoriteCommand(LiveCommandBase command)
			{
				LiveCommandBase command2 = command;
				return _History?.Commands?.CopyList()?.Any((SmartTerminalPreferences.CommandHistoryEntry e) => e.CommandLine == command2.InvariantCommandLine && e.IsFavorite) == true;
			}

			/// <summary>
			/// Flags the first matching history entry and marks the selected project's preferences
			/// dirty so the change gets saved. Does nothing when no entry matches.
			/// </summary>
			public void SetFavoriteCommandFlag(LiveCommandBase command, bool isFavorite)
			{
				LiveCommandBase command2 = command;
				SmartTerminalPreferences.CommandHistoryEntry commandHistoryEntry = _History?.Commands?.CopyList()?.FirstOrDefault((SmartTerminalPreferences.CommandHistoryEntry e) => e.CommandLine == command2.InvariantCommandLine);
				if (commandHistoryEntry != null)
				{
					commandHistoryEntry.IsFavorite = isFavorite;
					MarkPreferencesDirty();
				}
			}

			private void MarkPreferencesDirty()
			{
				SelectedProject?.MarkPreferencesDirty();
			}

			private void HighlightTerminalRange(LogTextRange range)
			{
				// The command must not be running before the terminal text is highlighted.
				EnsureCommandIsNotRunning();
				_Control.txtTerminal.HighlightLineRange(range);
			}
		}
	}
}
