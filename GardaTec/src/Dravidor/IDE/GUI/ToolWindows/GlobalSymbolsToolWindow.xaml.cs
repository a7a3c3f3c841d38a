/*
 * Lists global symbols for a chosen language in a tool window. The symbols come either from
 * incremental lookups against the navigator's index or from a fixed symbol group that the
 * navigator publishes. The window creates a ModelImpl, which subscribes to navigator events and
 * owns an ObservableTree. While AttachedNamedSymbolSet is null, IncrementalSymbolNodeSet runs
 * SymbolSearch operations and refills the tree from their results. While it is set, the tree shows
 * that group, built by SymbolTreeBuilder and filtered locally, and TextFilter is routed to
 * whichever of the two sources is active. Becoming visible, being pinned and a change of index
 * location trigger refreshes, and node expansions reported back through INodeExpansionObserver
 * start lookups for child symbols.
 */
using Dravidor.IDE.GUI.VirtualDocuments.Controls;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Annotations.Storage;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Dravidor.Core.Tools;
using System.Collections.Generic;
using DravidorDevTools.SymbolIndexes;
using System.Windows.Controls.Primitives;
using DravidorDevTools.Tools;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Xml.Schema;
using System.Windows.Media.TextFormatting;
using Dravidor.IDE.GUI;
using Dravidor.IDE.GUI.Documents.Presenters;
using Dravidor.IDE.Interfaces.GUI;
namespace Dravidor.IDE.GUI.ToolWindows
{
	/// <summary>
	/// Global symbols toolwindow's interaction logic
	/// </summary>
	public partial class GlobalSymbolsToolWindow : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
	{
		public GlobalSymbolsToolWindow(ToolWindowDescriptor iDE)
		{
			// The model is created before InitializeComponent so event handlers and bindings
			// have it.
			Model = new ModelImpl(iDE, this);
			InitializeComponent();
		}

		// Model accessor.
		public ModelImpl Model
		{
			get;
		}
		/// <summary>
		/// Requests cancellation of the navigator's current symbol operation; any exception is
		/// shown to the user instead of propagating into WPF.
		/// </summary>
		private void Cancel_Click(object sender, EventArgs e)
		{
			try
			{
				Model.CancelIndexing();
			}
			catch (Exception localException)
			{
				ErrorReporter2.ShowError(this, localException);
			}
		}
		/// <summary>
		/// Navigates to the selected symbol; the event is marked handled only if GoToSelection did
		/// not throw.
		/// </summary>
		private void GridListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			try
			{
				Model.GoToSelection();
				e.Handled = true;
			}
			catch (Exception localException)
			{
				ErrorReporter2.ShowError(this, localException);
			}
		}
		/// <summary>
		/// Detaches the fixed symbol group and returns the window to incremental lookups; errors
		/// are shown to the user.
		/// </summary>
		private void RemoveFixedSet_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.RemoveFixedSet();
			}
			catch (Exception localException)
			{
				ErrorReporter2.ShowError(this, localException);
			}
		}
		
		/// <summary>
		/// Expands or collapses the symbol whose expander was clicked; the first expansion of a
		/// symbol found in the index searches for its children.
		/// </summary>
		private void Expander_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Handled is set even when the sender is not a symbol node, so the click never
				// reaches parent handlers.
				if ((sender as FrameworkElement)?.DataContext is DiscoveredGlobalSymbolNodeBase node && node.HasChildren)
					node.SetIsExpandedFromGUIThread(!node.IsExpanded, ExpandSource.UserInteraction);
				e.Handled = true;
			}
			catch (Exception localException)
			{
				this.ShowErrorMessage(localException);
			}
		}

		public partial class ModelImpl : ToolWindowPanel
		{
			readonly MainController _IDE;
			readonly GlobalSymbolsToolWindow _Control;
			/// <summary>
			/// Languages offered in the selector, keyed by language ID; it can grow later when a
			/// lookup runs with a language that was not listed at construction.
			/// </summary>
			readonly Dictionary<string, LanguageContext> _KnownLanguages;
			/// <summary>
			/// Text filter applied to the tree only while a fixed symbol group is attached.
			/// </summary>
			readonly TreeTextFilter<DiscoveredGlobalSymbolNodeBase> _SetFilter = new TreeTextFilter<DiscoveredGlobalSymbolNodeBase>();
			/// <summary>
			/// Filter text for the attached group, kept apart from the incremental set's filter so
			/// that each source reports its own text through TextFilter.
			/// </summary>
			string _AttachedSetFilter;

			public ModelImpl(ToolWindowDescriptor site, GlobalSymbolsToolWindow control)
				: base(site, site.ResolveNode("Symbols"), control, "Symbols", ToolWindowIcons.Symbols)
			{
				_IDE = site.Ide;
				_Control = control;
				Tree = new ObservableTree<DiscoveredGlobalSymbolNodeBase>(false);
				Tree.AddFilter(_SetFilter);
				_IncrementalSet = new IncrementalSymbolNodeSet(this);
				var navigator = _IDE.core.navigator;
				// These three subscriptions are mirrored in Dispose and must stay in step with it.
				navigator.ResultsPublished += Navigator_SyntheticSymbolSetPublished;
				navigator.CacheLocationChanged += Navigator_IndexLocationChanged;
				navigator.Changed += Navigator_ActiveGlobalOperationChanged;
				// Only the languages that can index global symbols are offered, keyed by their ID.
				_KnownLanguages = new Dictionary<string, LanguageContext>();
				foreach (var info in _IDE.core.LanguageSystem.GetAllDriverInfos().Where(i => i.SupportsOutline))
					_KnownLanguages[info.Value] = new LanguageContext(info);
				FallbackText = "Open a workspace to view symbols";
				// Showing the window refreshes the symbols if documents were edited meanwhile.
				control.IsVisibleChanged += (s, e) =>
				{
					// Only the transition to visible triggers a refresh, and passing true makes it
					// run only when edits have happened since the last lookup started.
					if ((bool)e.NewValue)
						UpdateIncrementalIndexIfNeeded(true);
				};
			}

			/// <summary>
			/// When non-null, the tree shows this group and incremental refreshes are suppressed.
			/// </summary>
			SymbolGroup _AttachedNamedSymbolSet;
			string _FallbackText;
			IncrementalSymbolNodeSet _IncrementalSet;

			LanguageContext _ActiveLanguageContext;

			
			// Tree accessor.
			public ObservableTree<DiscoveredGlobalSymbolNodeBase> Tree
			{
				get;
			}
			public string FallbackText
			{
				get => _FallbackText;
				private set
				{
					_FallbackText = value;
					OnPropertyChanged(nameof(FallbackText));
				}
			}
			
			void Navigator_ActiveGlobalOperationChanged(object sender, EventArgs e)
			{
				UpdateStatus();
			}
			public LanguageContext[] KnownLanguages
			{
				// Builds a new array on each read, sorted case-insensitively by display name.
				get => _KnownLanguages.Values.OrderBy(a => a.Record.DisplayName.ToLower()).ToArray();
			}
			public LanguageContext ActiveLanguageContext
			{
				get => _ActiveLanguageContext;
				set => SetActiveLanguageContext(value, true);
			}
			
			/// <summary>
			/// Passing false for BeginUpdating is used when the context is set from inside a lookup
			/// that is already being prepared, so it does not start another lookup.
			/// </summary>
			void SetActiveLanguageContext(LanguageContext value, bool BeginUpdating)
			{
				// Reselecting the current context does nothing, so no lookup starts.
				if (value == _ActiveLanguageContext)
					return;
				
				_ActiveLanguageContext = value;
				OnPropertyChanged(nameof(ActiveLanguageContext));
				if (BeginUpdating)
					UpdateIncrementalIndexIfNeeded(false);
			}

			void Navigator_IndexLocationChanged(object sender, EventArgs e)
			{
				UpdateIncrementalIndexIfNeeded(false);
			}
			
			/// <summary>
			/// While a fixed group is attached, no incremental lookup is started.
			/// </summary>
			void UpdateIncrementalIndexIfNeeded(bool ForceUpdate = false)
			{
				if (_AttachedNamedSymbolSet == null)
					_IncrementalSet.BeginUpdating(ForceUpdate);
			}
			
			/// <summary>
			/// Adds the lookup's language when it is not yet known, raising a KnownLanguages
			/// change, then remembers the driver and selects that context without starting another
			/// lookup.
			/// </summary>
			void UpdateLastUsedLanguageContext(IndexSettings Language)
			{
				if (!_KnownLanguages.TryGetValue(Language.GetLanguageID(), out var Context))
				{
					_KnownLanguages[Language.GetLanguageID()] = Context = new LanguageContext(new LanguageOption(Language.GetLanguageID(), Language.GetLanguageName()));
					OnPropertyChanged(nameof(KnownLanguages));
				}
				Context.DriverIfKnown = Language;
				SetActiveLanguageContext(Context, false);
			}
			void Navigator_SyntheticSymbolSetPublished(SymbolIndexService Operation, SymbolGroup Set)
			{
				// A null publication is ignored, so it never detaches the current group; only
				// RemoveFixedSet does that.
				if (Set != null)
					AttachedNamedSymbolSet = Set;
			}
			public override void Dispose()
			{
				// Unsubscribing prevents the navigator from keeping this disposed model reachable
				// and calling into it.
				_IDE.core.navigator.ResultsPublished -= Navigator_SyntheticSymbolSetPublished;
				_IDE.core.navigator.CacheLocationChanged -= Navigator_IndexLocationChanged;
				_IDE.core.navigator.Changed -= Navigator_ActiveGlobalOperationChanged;
				base.Dispose();
			}
			
			public string FilterTip
			{
				// For example, TabText "Symbols" gives "Filter symbols", and a null TabText gives
				// the same result.
				get => "Filter " + (TabText ?? "symbols").ToLower();
			}
			
			public override void OnDockAction(DockPosition Action)
			{
				base.OnDockAction(Action);
				// Pinning or locking refreshes only if edits happened since the last lookup;
				// failures are reported rather than thrown.
				if (Action.IsPinnedOrLocked)
				{
					try
					{
						UpdateIncrementalIndexIfNeeded(true);
					}
					catch (Exception localException)
					{
						ErrorReporter.ReportException(this, localException);
					}
				}
			}
			
			// AttachedNamedSymbolSet accessor.
			public SymbolGroup AttachedNamedSymbolSet
			{
				get => _AttachedNamedSymbolSet;
				set
				{
					// Assigning the same group is a no-op. Assigning null leaves the tree as it
					// is, which is why RemoveFixedSet starts a new lookup right after.
					if (value == _AttachedNamedSymbolSet)
						return;
					_AttachedNamedSymbolSet = value;
					OnPropertyChanged(nameof(AttachedNamedSymbolSet));
					OnPropertyChanged(nameof(RemoveFixedSetText));
					if (value != null)
					{
						FallbackText = null;
						var Converter = new SymbolTreeBuilder(value.Symbols);
						// The tree is replaced in one deferred batch, and both filter fields are
						// cleared so that a newly attached group starts unfiltered.
						using(Tree.DeferUpdates(false))
						{
							Tree.Nodes.Clear();
							Tree.Nodes.AddRange(Converter.Roots);
							_SetFilter.Filter = _AttachedSetFilter = null;
						}
					}
					// The TextFilter getter depends on which source is active, so it is
					// re-announced after every real change of group.
					OnPropertyChanged(nameof(TextFilter));
				}
			}
			
			public string RemoveFixedSetText
			{
				get
				{
					if (_AttachedNamedSymbolSet != null)
						return $"Remove filter for '{_AttachedNamedSymbolSet?.GroupName}'";
					return null;
				}
			}
			
			// TextFilter accessor.
			public string TextFilter
			{
				get
				{
					if (_AttachedNamedSymbolSet != null)
						return _AttachedSetFilter;
					return _IncrementalSet.TextFilter;
				}
				// With a group attached, the value filters the tree locally; otherwise the
				// incremental set cancels any running search and starts a new lookup.
				set
				{
					OnPropertyChanged(nameof(TextFilter));
					if (_AttachedNamedSymbolSet != null)
						_SetFilter.Filter = _AttachedSetFilter = value;
					else
						_IncrementalSet.TextFilter = value;
					OnPropertyChanged(nameof(TextFilter));
				}
			}
			
			// IndexingStatus accessor.
			public StatusReport IndexingStatus
			{
				// Null when the navigator has no current symbol operation.
				get => _IDE.core.navigator.CurrentSymbols?.Status;
			}
			public void CancelIndexing()
			{
				_IDE.core.navigator.CurrentSymbols?.RequestCancel();
			}
			void UpdateStatus()
			{
				OnPropertyChanged(nameof(IndexingStatus));
			}
			/// <summary>
			/// Needs both a driver that is already known for the active language and a valid
			/// indexable name for the selected node; if either is missing, nothing happens.
			/// </summary>
			public void GoToSelection()
			{
				var e = ActiveLanguageContext?.DriverIfKnown;
				if (e == null)
					return;
				var node = Tree.GetSelectedItem()?.GetIndexableName() ?? default(IndexableName);
				if (!node.IsValid())
					return;
				_IDE.core.navigator.BeginSearch(e, new FileNode(node));
			}
			internal void RemoveFixedSet()
			{
				AttachedNamedSymbolSet = null;
				_IncrementalSet.BeginUpdating(false);
			}
			/// <summary>
			/// Switches to the active document's language only if it differs from the current one
			/// and is already in the known languages; switching starts a lookup.
			/// </summary>
			public void OnShownViaCommand()
			{
				if (((_IDE.core.activeDocument.Value as DocumentPresenter)?.DocumentModel as IDocumentSession)?.Context4 is IndexSettings CurrentLanguage
				                                                                                              && ActiveLanguageContext?.Record.Value != CurrentLanguage.GetLanguageID()
				                                                                                              && _KnownLanguages.TryGetValue(CurrentLanguage.GetLanguageID(), out var Context))
					SetActiveLanguageContext(Context, true);
			}

			/// <summary>
			/// Implements an incremental lookup set, which updates asynchronously and emits modification events
			/// </summary>
			private partial class IncrementalSymbolNodeSet : INodeExpansionObserver
			{
				/// <summary>
				/// Holds the incremental symbol lookups.
				/// </summary>
				string _TextFilter;
				/// <summary>
				/// Name of the last selected symbol, set as the target of each lookup so the
				/// matching node can be reselected after the results replace the tree.
				/// </summary>
				IndexableName _BestAutoSelection;
				/// <summary>
				/// Edit generation recorded when the last lookup started; it begins at -1 so the
				/// first conditional refresh runs unless the tracker also reports -1.
				/// </summary>
				int _LastEditGeneration;
				/// <summary>
				/// Refreshes the indexing status while a lookup runs; it is disposed when final
				/// results arrive or a new lookup starts.
				/// </summary>
				UiTimer _Timer;

				ModelImpl _Model;
				/// <summary>
				/// Full names of the nodes the user has expanded, passed with every full lookup
				/// request.
				/// </summary>
				HashSet<string> _NodesExpandedByUser;
				/// <summary>
				/// The current search; callbacks from any other operation are ignored.
				/// </summary>
				SymbolSearch _Operation;

				public string TextFilter
				{
					get => _TextFilter;
					set
					{
						// Equal text does nothing. Empty or null text starts a full lookup, while
						// other text starts a name lookup capped at the navigator's
						// MaxResultsPerQuery.
						if (value == _TextFilter)
							return;
						_TextFilter = value;
						_Operation?.Cancel();
						if (string.IsNullOrEmpty(value))
							BeginUpdating(false);
						else 
							BeginUpdatingWithRequest(new LookupRequest(value) { MaxResults = MaxResults });
					}
				}
				
				public IncrementalSymbolNodeSet(ModelImpl Model)
				{
					_LastEditGeneration = -1;
					_NodesExpandedByUser = new HashSet<string>();
					_Model = Model;
				}
				
				/// <summary>
				/// Receives both partial and final results from the current SymbolSearch.
				/// </summary>
				void Lookup_Updated(SymbolSearch.SymbolSearchResultEventArgs Args)
				{
					var Op = Args.Owner;
					if (Op != _Operation)
						return;
					
					// Final results clear the operation and the timer. The status is updated even
					// for a cancelled operation, but a cancelled one then leaves the tree
					// untouched.
					if (Args.IsFinal)
					{
						_Operation = null;
						DisposeHelper.Dispose(ref _Timer);
					}
					_Model.UpdateStatus();
					if (Op.IsCancelled)
						return;

					
					using(_Model.Tree.DeferUpdates(false))
					{
						DiscoveredGlobalSymbolNodeBase BestNode = null;
						// A request that targets a parent node refills that node's children;
						// otherwise the top level is replaced, and each update clears the list
						// before refilling it.
						var TopLevelNodes = (IList<DiscoveredGlobalSymbolNodeBase>)Op.Request.Parent?.GetChildren() ?? _Model.Tree.Nodes;
						TopLevelNodes.Clear();
                        foreach (var Symbol in Args.Symbols.EnsureNotNull())
						{
							TopLevelNodes.Add(Symbol);
							// Every node in each subtree gets this set as its expansion observer.
							// Children are visited before their parent, so when both a parent and
							// a child match the target, the parent ends up as BestNode.
							AttachPresenterAndLocateSelectedNodeRecursively(Symbol, Op.Request.GetTarget(), ref BestNode);
						}

                        if (BestNode != null)
		                    _Model.Tree.Select(BestNode);

		                // The message appears only for final results with an empty top level, and
		                // it uses the active language's display name.
		                if (_Model.Tree.Nodes.Count == 0 && Args.IsFinal)
							_Model.FallbackText = $"Could not find any {_Model.ActiveLanguageContext?.Record.DisplayName} symbols";

		                // Truncated results end with a placeholder node after the real symbols.
		                if (Op.IsTruncated)
							_Model.Tree.Nodes.Add(new PlaceholderNode());
	                }
				}
				
				void AttachPresenterAndLocateSelectedNodeRecursively(DiscoveredGlobalSymbolNodeBase Node, IndexableName TargetLocation, ref DiscoveredGlobalSymbolNodeBase BestNode)
				{
					if (Node is ISymbolNodePresenter DynamicNode)
						DynamicNode.SetObserver(this);
					foreach (var child in Node.GetChildren())
						AttachPresenterAndLocateSelectedNodeRecursively(child, TargetLocation, ref BestNode);
					
					if (IndexableName.HaveSameComponents(Node.GetIndexableName(), TargetLocation))
						BestNode = Node;
				}

				void BeginUpdatingWithRequest(LookupRequest Request)
				{
					// The current selection's name replaces the remembered target; with nothing
					// selected, the earlier target is kept.
					_Model.FallbackText = null;
                    var BestNode = _Model.Tree.GetSelectedItem();
                    if (BestNode != null)
		                _BestAutoSelection = BestNode.GetIndexableName();
						
					Request.SetTarget(_BestAutoSelection);
					
					DisposeHelper.Dispose(ref _Timer);
					// Restarts the status timer with a period of 500 in UiTimer's units, calling
					// UpdateStatus.
					_Timer = UiTimer.Start(_Model._Control, 500, _Model.UpdateStatus, null);
					// Recorded so that BeginUpdating(true) can skip a refresh when no edit has
					// happened since.
					_LastEditGeneration = _Model._IDE.core.globalEditTracker.EditGeneration;
					
					// The driver is the active context's known driver, else the one looked up by
					// the context's language ID; without a context it comes from the active
					// document, and with neither source no search is started.
					IndexSettings Driver;
					if (_Model._ActiveLanguageContext != null)
					{
						Driver = _Model._ActiveLanguageContext.DriverIfKnown ?? _Model._IDE.core.LanguageSystem.GetSourceByLanguageId(_Model._ActiveLanguageContext.Record.Value);
					}
					else if  (((_Model._IDE.core.activeDocument.Value as DocumentPresenter)?.DocumentModel as IDocumentSession)?.Context4 is IndexSettings CurrentLanguage)
					{
						Driver = CurrentLanguage;
					}
					else
						return;

					_Model.UpdateLastUsedLanguageContext(Driver);
					
					// The previous search is cancelled before it is replaced, and its late
					// callbacks are then dropped by the owner check.
					_Operation?.Cancel();
					_Operation = new SymbolSearch(_Model._IDE.core.Services.GetDispatcher(), Request, Lookup_Updated);
                    _Model._IDE.core.navigator.ScheduleIndexing(Driver, _Operation);
                    _Model.UpdateStatus();
				}
				
				int MaxResults
				{
					get => _Model._IDE.core.navigator.MaxResultsPerQuery;
				}

				/// <summary>
				/// True skips the lookup when the global edit generation has not changed since the
				/// last lookup started.
				/// </summary>
				public void BeginUpdating(bool OnlyIfAnyEditHappened)
				{
					if (!OnlyIfAnyEditHappened || _Model._IDE.core.globalEditTracker.EditGeneration != _LastEditGeneration)
						BeginUpdatingWithRequest(new LookupRequest(_NodesExpandedByUser) { MaxResults = MaxResults });
				}
				
				/// <summary>
				/// Tracks expansion by full name; on a node's first (Initial) expansion it starts a
				/// lookup for that node's children. Errors are reported to the model, not thrown.
				/// </summary>
				void INodeExpansionObserver.OnExpansionChanged(ISymbolNodePresenter Node, bool Expanded, bool Initial)
				{
					try
					{
						if (Expanded)
							_NodesExpandedByUser.Add(Node.FullName);
						else
							_NodesExpandedByUser.Remove(Node.FullName);
						if (Initial)
							BeginUpdatingWithRequest(new LookupRequest(Node));
					}
					catch (Exception localException)
					{
						ErrorReporter.ReportException(_Model, localException);
					}
				}
			}

			/// <summary>
			/// Wraps a symbol language
			/// </summary>
			public partial class LanguageContext
			{
				/// <summary>
				/// Set once a lookup has used this language; while it is null, GoToSelection does
				/// nothing for this context.
				/// </summary>
				public IndexSettings DriverIfKnown { get; set; }

				/// <summary>
				/// Its Value is the language ID used as the dictionary key and compared with
				/// documents' languages.
				/// </summary>
				public readonly LanguageOption Record;

				/// <summary>
				/// Provides the text shown for this entry in the language selector.
				/// </summary>
				public override string ToString()
				{
					return Record.DisplayName;
				}
				public LanguageContext(LanguageOption Record)
				{
					this.Record = Record;
				}
			}
		}
	}
}
