/*
 * Shows search results as a tree and passes the user's actions to its nested model, which creates
 * and owns this control. The model takes a search operation. A single-file search fills the tree
 * at once with one node per match. A multi-file search adds file nodes in steps: at once when no
 * threads remain, otherwise from a 500 ms timer, and again when the search completes. Attaching a
 * new operation resets the counter, status and stop state, and detaches the previous multi-file
 * search. Each UI handler reports exceptions through AppHost instead of letting them propagate.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using DravidorDevTools.Documents;
using DravidorDevTools.Tools;
using System;
using Dravidor.Core.Text;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Trees;

namespace GardaTec.Search
{
	public partial class SearchResultsToolWindow : UserControl
	{
		/// <summary>
		/// Private, so the view is only built by ModelImpl's constructor. The model is assigned
		/// before the markup is loaded.
		/// </summary>
		private SearchResultsToolWindow(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		public ModelImpl Model { get; }

		/// <summary>
		/// Double-click and the Go To button share the same path: open whatever node is currently
		/// selected.
		/// </summary>
		private void TreeView_DoubleClick(object sender, TappedEventArgs e)
		{
			try
			{
				Model.GoToSelectedItem();
			}
			catch (Exception ex)
			{
				AppHost.ReportException(this, ex);
			}
		}

		private void GoToMatch_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.GoToSelectedItem();
			}
			catch (Exception ex)
			{
				AppHost.ReportException(this, ex);
			}
		}

		private void Refresh_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Passing true adds pending files even when automatic refresh has been suspended.
				Model.UpdateMultiFileOperation(true);
			}
			catch (Exception ex)
			{
				AppHost.ReportException(this, ex);
			}
		}

		private void Stop_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Only a multi-file search can be cancelled; after a single-file search nothing is
				// attached and this does nothing.
				Model.StopActiveOperation();
			}
			catch (Exception ex)
			{
				AppHost.ReportException(this, ex);
			}
		}

		public partial class ModelImpl : NotifyPropertyChangedImpl, IToolWindow2, IDisposable
		{
			private string _MoreResultsText;
			private SearchResultsToolWindow _Control;
			public string Name { get; private set; } = "Search results";

			public ObservableTree<SearchRelatedNodeBase> Tree { get; } = new ObservableTree<SearchRelatedNodeBase>(true);
			public ModelImpl(IWorkspaceContext ide, DocumentHost systematicNode)
			{
				SystematicNode = systematicNode;
				_Control = new SearchResultsToolWindow(this);
				_IDE = ide;
			}

			public event EventHandler TitleChanged;
			public event EventHandler RequestActivation;
			public event EventHandler RequestClose;
			public SearchRelatedNodeBase SelectedNode
			{
				get => _SelectedNode;
				set
				{
					_SelectedNode = value;
					OnPropertyChanged(nameof(SelectedNode));
				}
			}

			public object Icon => PortableToolWindowType.SearchResults;
			public object Control => _Control;
			private SearchRelatedNodeBase _SelectedNode;
			public SystematicScope SystematicNode { get; }
			private IMultiFileSearch _AttachedMultiSearch;
			private UpdateTimer _UpdateTimer;

			public void AttachSearchOperation(ISearchOperation operation)
			{
				Name = operation.Title;
				TitleChanged?.Invoke(this, EventArgs.Empty);
				// The new search's matches are read from index zero.
				_LastKnownMultiFileItemCount = 0;
				// Stops the previous timer so it no longer polls a detached search.
				DisposeHelper.Dispose(ref _UpdateTimer);
				SearchStatus = null;
				MoreResultsText = null;
				CanStop = false;
				// Unsubscribing keeps a finished older search from pushing its results into this
				// tree.
				if (_AttachedMultiSearch != null)
				{
					_AttachedMultiSearch.SearchCompleted -= S2_Completed;
					_AttachedMultiSearch = null;
				}

				if (operation is ISingleFileSearch textSearch)
				{
					var quotes = textSearch.GetChanges();
					var doc = textSearch.DocumentPath;
					// Batches the clear and all additions into one deferred tree update.
					using (Tree.DeferUpdates(false))
					{
						Tree.Nodes.Clear();
						foreach (var q in quotes)
							Tree.Nodes.Add(new SearchResultNode(this, doc, q));
					}

					return;
				}

				if (operation is IMultiFileSearch mfs)
				{
					Tree.Nodes.Clear();
					_AttachedMultiSearch = mfs;
					mfs.SearchCompleted += S2_Completed;
					// With no threads left the results are final and load in one pass; otherwise
					// the timer polls with manual=false.
					if (!mfs.HasMoreThreads)
						UpdateMultiFileOperation(true);
					else
						_UpdateTimer = new UpdateTimer(_Control, 500, () => UpdateMultiFileOperation(false));
				}
			}

			private void S2_Completed(object sender, EventArgs e)
			{
				UpdateMultiFileOperation(true);
			}

			private int _LastKnownMultiFileItemCount;
			private StatusReport _SearchStatus;
			private bool _AutoRefreshSuspended;
			private readonly IWorkspaceContext _IDE;
			private bool _CanStop;

			public StatusReport SearchStatus
			{
				get => _SearchStatus;
				private set
				{
					_SearchStatus = value;
					OnPropertyChanged(nameof(SearchStatus));
				}
			}

			public string MoreResultsText
			{
				get => _MoreResultsText;
				private set
				{
					_MoreResultsText = value;
					OnPropertyChanged(nameof(MoreResultsText));
				}
			}

			public bool CanStop
			{
				get => _CanStop;
				private set
				{
					_CanStop = value;
					OnPropertyChanged(nameof(CanStop));
				}
			}
			/// <summary>
			/// Adds only the matches appended since the last pass. Example: with 10 known and 25
			/// matches, nodes for indices 10–24 are added and the count becomes 25. If this is a
			/// timer pass and auto-refresh is suspended, the text instead reads "15 more files
			/// found".
			/// </summary>
			public void UpdateMultiFileOperation(bool manual)
			{
				var op = _AttachedMultiSearch;
				if (op != null)
				{
					var start = DateTime.Now;
					var files = op.Matches ?? Array.Empty<MatchRecord>();
					if (files.Length > _LastKnownMultiFileItemCount)
					{
						if (manual || !_AutoRefreshSuspended)
						{
							using (Tree.DeferUpdates(false))
							{
								for (int i = _LastKnownMultiFileItemCount; i < files.Length; i++)
								{
									var item = files[i];
									// A record whose node fails to build is skipped, and the count
									// still moves past it.
									try { Tree.Nodes.Add(new FileNode(this, item)); }
									catch { }
								}
							}

							_LastKnownMultiFileItemCount = files.Length;
							MoreResultsText = null;
						}
						else
							MoreResultsText = $"{files.Length - _LastKnownMultiFileItemCount} more files found";
					}
					// A pass longer than 200 ms suspends timer-driven additions. Nothing here
					// clears the flag, even when a new operation is attached, so afterwards only
					// Refresh or completion adds nodes.
					if ((DateTime.Now - start).TotalMilliseconds > 200)
						_AutoRefreshSuspended = true;

					SearchStatus = op.Status;
					// Stop stays enabled while the search still has running threads.
					CanStop = op.HasMoreThreads;
				}
			}

			public void Dispose()
			{
			}

			public void OnFocusStateChanged(FocusState state)
			{
			}

			public void GoToSelectedItem()
			{
				// Does nothing when no node is selected.
				SelectedNode?.GoTo(_IDE);
			}

			internal void StopActiveOperation() => _AttachedMultiSearch?.Cancel();

			public abstract class SearchRelatedNodeBase : TreeNodeBase<SearchRelatedNodeBase>
			{
				public SearchRelatedNodeBase(string text) : base(text)
				{
				}

				public virtual string LineNumberText => null;

				public abstract void GoTo(IWorkspaceContext ide);

				public bool IsDocument { get; protected set; }
			}

			public class SearchResultNode : SearchRelatedNodeBase
			{
				protected readonly ModelImpl _Model;
				private readonly SearchMatch _Quote;
				private readonly DocumentPath _Path;
				private ColoredTextBlockCollection _NormalBlocks;

				public override string LineNumberText => $"{_Quote.Line + 1}";

				public SearchResultNode(ModelImpl model, DocumentPath path, SearchMatch quote) : base($"{path.FileName}:{quote.Line + 1}")
				{
					_Model = model;
					_Quote = quote;
					_Path = path;
					_NormalBlocks = _Quote.ToColoredText(TextHighlightKind.Normal);
				}

				public override ColoredTextBlockCollection HighlightBlocks => _NormalBlocks;

				public override FilterResult ApplyTextFilter(string filter)
				{
					// Case-insensitive substring test. A null quote makes the lifted comparison
					// false, which gives NoMatch.
					if (_Quote.Quote?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
						return FilterResult.FromKind(FilterMatchKind.Match);

					return FilterResult.FromKind(FilterMatchKind.NoMatch);
				}

				public override void GoTo(IWorkspaceContext ide)
				{
					// Opens the document at the match's line and column.
					ide.Open(_Path, _Quote.Line, _Quote.Column, null, false);
				}
			}

			public partial class FileNode : SearchRelatedNodeBase
			{
				private readonly MatchRecord _Rec;

				public override ColoredTextBlockCollection HighlightBlocks
					=> base.HighlightBlocks ?? ColoredTextBlockCollection.MakeSimple(_Rec.Path.FullPath);

				public override void GoTo(IWorkspaceContext ide)
				{
					// Unlike match nodes, passes -1 for both line and column.
					ide.Open(_Rec.Path, -1, -1, null, false);
				}
			}
		}
	}
}
