/*
 * A WPF tool window that shows search results in a tree and lets the user jump to a match, refresh
 * the results or stop a running search. The nested model holds the tree, the selection and the
 * status, and the control's click and double-click handlers pass each action to it, reporting any
 * exception through ErrorReporter2. A single-file search fills the tree once, with one node per
 * match. A multi-file search is refreshed either by a 500 ms UI timer while it runs or once when
 * it completes, and each refresh appends only the files found since the last one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Dravidor.Core.Text;
using Dravidor.Core.Tools;
using DravidorDevTools.Documents;
using DravidorDevTools.Tools;

namespace GardaTec.Search
{
	/// <summary>
	/// Interaction logic for SearchResultsToolWindow.xaml
	/// </summary>
	public partial class SearchResultsToolWindow : UserControl
	{
		/// <summary>
		/// Model is assigned before InitializeComponent, so it is already set when the XAML content
		/// is loaded.
		/// </summary>
		private SearchResultsToolWindow(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		public ModelImpl Model { get; private set; }

		/// <summary>
		/// Double-clicking a tree item does the same thing as the Go To Match button.
		/// </summary>
		private void TreeView_DoubleClick(object sender, MouseButtonEventArgs e)
		{
			try
			{
				Model.GoToSelectedItem();
			}
			catch (Exception exc)
			{
				ErrorReporter2.ShowException(this, exc);
			}
		}

		private void GoToMatch_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.GoToSelectedItem();
			}
			catch (Exception exc)
			{
				ErrorReporter2.ShowException(this, exc);
			}
		}

		/// <summary>
		/// Passing true forces the new files to be appended even after auto-refresh has been
		/// suspended.
		/// </summary>
		private void Refresh_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.UpdateMultiFileOperation(true);
			}
			catch (Exception exc)
			{
				ErrorReporter2.ShowException(this, exc);
			}
		}

		private void Stop_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.StopActiveOperation();
			}
			catch (Exception exc)
			{
				ErrorReporter2.ShowException(this, exc);
			}
		}

		public partial class ModelImpl : NotifyPropertyChangedImpl, IToolWindow2, IFocusAware, IDisposable
		{
			public event EventHandler TitleChanged;
			public event EventHandler RequestActivation;
			public event EventHandler RequestClose;

			public string Name { get; private set; }
			public ObservableTree<SearchRelatedNodeBase> Tree { get; private set; }
			public SearchRelatedNodeBase SelectedNode
			{
				get { return _SelectedNode;}
				set
				{
					_SelectedNode = value;
					OnPropertyChanged("SelectedNode");
				}
			}

			public object Icon
			{
				get { return PortableToolWindowType.SearchResults; }
			}

			public object Control
			{
				get { return _Control; }
			}

			public DocumentHost SystematicNode { get; private set; }

			/// <summary>
			/// Replaces whatever search was shown before: the title is raised first, then all
			/// per-search state is reset before the new operation's results are loaded.
			/// </summary>
			public void AttachSearchOperation(ISearchOperation operation)
			{
				Name = operation.GetName();
				var te = TitleChanged;
				if (te != null)
					te(this, EventArgs.Empty);

				_LastKnownMultiFileItemCount = 0;
				DisposeHelper.Dispose(ref _UpdateTimer);
				SearchStatus = null;
				MoreResultsText = null;
				CanStop = false;
				// Unhooking the previous multi-file search keeps its completion from refreshing a
				// tree that now belongs to another search.
				if (_AttachedMultiSearch != null)
				{
					_AttachedMultiSearch.RemoveCompletedHandler(S2_Completed);
					_AttachedMultiSearch = null;
				}

				var singleFileSearch = operation as ISingleFileSearch;
				if (singleFileSearch != null)
				{
					var quotedMatches = singleFileSearch.GetMatches();
					var doc = singleFileSearch.GetSearchedDocumentPath();

					using (Tree.BeginUpdate(false))
					{
						Tree.Items.Clear();
						foreach(var match in quotedMatches)
							Tree.Items.Add(new SearchResultNode(this, doc, match));
					}
				}
				else
				{
					var fs = operation as IMultiFileSearch;
					if (fs != null)
					{
						Tree.Items.Clear();
						_AttachedMultiSearch = fs;
						fs.AddCompletedHandler(S2_Completed);
						// A search that has already finished is read at once; a running one is
						// polled every 500 ms and also refreshed by S2_Completed when it ends.
						if (!fs.IsRunning())
							UpdateMultiFileOperation(true);
						else
							_UpdateTimer = new UiTimer(_Control, 500, () => UpdateMultiFileOperation(false));
					}
				}
			}

			private void S2_Completed(object sender, EventArgs e)
			{
				UpdateMultiFileOperation(true);
			}

			public StatusReport SearchStatus
			{
				get { return _SearchStatus; }
				private set
				{
					_SearchStatus = value;
					OnPropertyChanged("SearchStatus");
				}
			}

			public string MoreResultsText
			{
				get { return _MoreResultsText; }
				private set
				{
					_MoreResultsText = value;
					OnPropertyChanged("MoreResultsText");
				}
			}

			public bool CanStop
			{
				get { return _CanStop; }
				private set
				{
					_CanStop = value;
					OnPropertyChanged("CanStop");
				}
			}

			/// <summary>
			/// Reads the search's full item list and turns only the entries past
			/// _LastKnownMultiFileItemCount into nodes. For example, with a count of 3 and 7 items,
			/// indices 3 to 6 are added and the count becomes 7. If auto-refresh is suspended and
			/// no refresh is forced, the count stays at 3 and the text reads "4 more files found".
			/// </summary>
			public void UpdateMultiFileOperation(bool forceRefreshAll)
			{
				var fs = _AttachedMultiSearch;
				if (fs != null)
				{
					var start=DateTime.Now;
					var new_items = fs.GetItems() ?? new MatchRecord[0];
					if (new_items.Length > _LastKnownMultiFileItemCount)
					{
						if (forceRefreshAll || !_AutoRefreshSuspended)
						{
							using (Tree.BeginUpdate(false))
							{
								for (int i = _LastKnownMultiFileItemCount; i < new_items.Length; i++)
								{
									var newItem = new_items[i];
									// An item that fails to become a node is skipped, and since
									// the count still advances it is not tried again.
									try
									{
										Tree.Items.Add(new FileNode(this, newItem));
									}
									catch
									{
									}
								}
							}
							_LastKnownMultiFileItemCount = new_items.Length;
							MoreResultsText = null;
						}
						else
							MoreResultsText = string.Format("{0} more files found", new_items.Length - _LastKnownMultiFileItemCount);
					}
					// Nothing in this class clears the suspension, so after that point only a
					// forced refresh appends files.
					if ((DateTime.Now - start).TotalMilliseconds > 200)	//If we spend more than 200 msec refreshing the tree, we suspend auto-refresh
						_AutoRefreshSuspended = true;
					SearchStatus = fs.GetStatus();
					CanStop = fs.IsRunning();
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
				var np = SelectedNode;
				if (np != null)
					np.GoTo(_IDE);
			}

			internal void StopActiveOperation()
			{
				// Does nothing when the attached search is single-file, since no multi-file search
				// is attached then.
				_AttachedMultiSearch?.Stop();
			}

			public abstract class SearchRelatedNodeBase : TreeNodeBase<SearchRelatedNodeBase>
			{
				public SearchRelatedNodeBase(string name) : base(name) { }
				public virtual string LineNumberText { get { return null; } }
				public bool IsDocument { get; protected set; }
			}

			public partial class SearchResultNode : SearchRelatedNodeBase
			{
				/// <summary>
				/// Line is zero-based but shown one-based, so a Line of 9 displays as "10".
				/// </summary>
				public override string LineNumberText { get { return string.Format("{0}", _Quote.Line + 1); } }
				public SearchResultNode(ModelImpl model, DocumentPath documentPath, SearchMatch quote) : base(string.Format("{0}:{1}", documentPath.FileName, quote.Line + 1))
				{
					_Model = model;
					_Quote = quote;
					_Path = documentPath;
					_NormalBlocks = _Quote.Highlight(TextHighlightKind.Normal);
				}
				public override ColoredTextBlockCollection HighlightBlocks { get { return _NormalBlocks; } }
				public override FilterResult ApplyTextFilter(string filter)
				{
					// The match is case-insensitive; a null FullLineText makes the comparison
					// false, so the node is hidden.
					if (_Quote.FullLineText?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
						return FilterResult.Create(FilterMatchKind.Show);
					return FilterResult.Create(FilterMatchKind.Hide);
				}
				public override void GoTo(IWorkspaceContext ideImpl)
				{
					ideImpl.Open(_Path, _Quote.Line, _Quote.IndexInLine, null, false);
				}
			}
			public partial class FileNode : SearchRelatedNodeBase
			{
				/// <summary>
				/// Falls back to the file's full path when the base class supplies no highlight.
				/// </summary>
				public override ColoredTextBlockCollection HighlightBlocks { get { return base.HighlightBlocks ?? ColoredTextBlockCollection.MakeSimple(_Rec.DocumentPath.FullPath); } }
				/// <summary>
				/// Passes -1 for line and column, unlike a match node, which passes its own
				/// position.
				/// </summary>
				public override void GoTo(IWorkspaceContext ideImpl) { ideImpl.Open(_Rec.DocumentPath, -1, -1, null, false); }
			}

			SearchResultsToolWindow _Control;

			/// <summary>
			/// Number of multi-file items already turned into tree nodes; it is the start index for
			/// the next append.
			/// </summary>
			int _LastKnownMultiFileItemCount;
			IMultiFileSearch _AttachedMultiSearch;
			UiTimer _UpdateTimer;
			StatusReport _SearchStatus;
			bool _AutoRefreshSuspended;
			string _MoreResultsText;

			bool _CanStop;
		}
	}

}
