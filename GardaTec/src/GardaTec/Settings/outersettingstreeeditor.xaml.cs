/*
 * A settings browser with a tree of pages and a tree of the settings on the selected page.
 * FilterText drives text filters on both trees. While the text is non-empty, a synthetic "All
 * search results" page sits first in the page tree and collects the settings of every page. When
 * the selected page has no matches, selection jumps to that page. It returns to the remembered
 * page once that page matches again after such a jump. Pressing Return in the filter box selects
 * the combined page, and LocateItem is raised for the host to handle.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dravidor.Core.Tools;

namespace GardaTec.Settings
{
	///<summary>Interaction logic for OuterSettingsTreeEditor.xaml</summary>
	public partial class OuterSettingsTreeEditor : UserControl
	{
		public OuterSettingsTreeEditor()
		{
			Model = new ModelImpl();
			InitializeComponent();
		}
		public ModelImpl Model { get; }
		public event EventHandler LocateItem;

		private void LocateItem_Click(object sender, RoutedEventArgs e) => LocateItem?.Invoke(this, EventArgs.Empty);

		private void BasicFilterBox_KeyDown(object sender, KeyEventArgs e)
		{
			if(e.Key == Key.Return)
				ErrorReporter2.RunGuarded(this, Model.ShowAllResults);
		}

        public partial class ModelImpl : NotifyPropertyChangedImpl
        {
            const string SelectPageHint = "Please select a property page first";

            string _Title, _GoToLinkText, _FilterText, _NoItemsHint;
            HighlightTree _Collection;
            HighlightTree.SearchTreeNode _NormallySelectedPage;
            /// <summary>
            /// Set only when the filter itself moved selection to the combined page, and every page
            /// selection change clears it.
            /// </summary>
            bool _AutoJumpedToAllMatches;

            CombinedPageNode _CombinedPage;
            readonly TreeTextFilter<HighlightTree.SearchTreeNode> _PageFilter = new TreeTextFilter<HighlightTree.SearchTreeNode>();
            readonly TreeTextFilter<SettingNode.NodeBase> _SettingFilter = new TreeTextFilter<SettingNode.NodeBase>();

            public ModelImpl()
            {
                _GoToLinkText = "Locate in the Files window...";
                _NoItemsHint = SelectPageHint;
                PageTree = new ObservableTree<HighlightTree.SearchTreeNode>(true);
                SettingTree = new ObservableTree<SettingNode.NodeBase>(true);
                PageTree.AddFilter(_PageFilter);
                SettingTree.AddFilter(_SettingFilter);
                PageTree.SelectionChanged += PageTree_SelectionChanged;
            }

            private void PageTree_SelectionChanged(object sender, SelectionChangedArgs<HighlightTree.SearchTreeNode, ISelectionContext> e)
            {
                _AutoJumpedToAllMatches = false;
                // On the combined page the settings tree gets every node the collection gathers,
                // and _NormallySelectedPage keeps the user's last real page.
                if (e.New is CombinedPageNode)
                {
                    using (SettingTree.DeferUpdates(false))
                    {
						SettingTree.Nodes.Clear();
						_Collection?.CollectNodes(SettingTree.Nodes);
					}
                }
                else
                {
					// Can be null when the selection was cleared.
					_NormallySelectedPage = PageTree.GetSelectedItem();

					using (SettingTree.DeferUpdates(false))
					{
						SettingTree.Nodes.Clear();
						if (e.New?.Highlights != null)
							SettingTree.Nodes.AddRange(e.New.Highlights);
					}
				}

				// The setting selection is cleared, and the hint shows whenever the new list is
				// empty.
				SettingTree.Select(null);
				if(SettingTree.Nodes.Count == 0)
					NoItemsHint = SelectPageHint;
				else
					NoItemsHint = null;
			}

            public string Title
            {
                get => _Title;
                set
                {
                    _Title = value;
                    OnPropertyChanged();
                }
            }

            public string GoToLinkText
            {
                get => _GoToLinkText;
                set
                {
                    _GoToLinkText = value;
                    OnPropertyChanged();
                }
            }

            public string FilterText
            {
                get => _FilterText;
                set
                {
					_FilterText = value;
					OnPropertyChanged();

					// Without a collection only the text is stored, and neither filter nor the
					// page list changes.
					if (_Collection == null)
						return;
					
					if (!string.IsNullOrEmpty(value))
					{
						if (_CombinedPage == null)
						{
							_CombinedPage = new CombinedPageNode(_Collection);
							// Inserted at index 0 so it is the first page.
							PageTree.Nodes.Insert(0, _CombinedPage);
						}
					}
					else if (_CombinedPage != null)
					{
						PageTree.Nodes.Remove(_CombinedPage);
						_CombinedPage = null;
						// After the combined page is removed, the page the user last chose is
						// selected again.
						PageTree.Select(_NormallySelectedPage);
					}

					_SettingFilter.Filter = value;
					// Counted before the page filter is applied and used only for the hint at the
					// end.
					int? matchedCount = _Collection?.CountMatches(value);

					_PageFilter.Filter = value;
					if (_CombinedPage != null)
					{
						var sel = PageTree.GetSelectedItem();
						// Suppose the user types a filter while on a page with MatchCount 0.
						// Selection moves to the combined page and the flag is set.
						if(sel == null || sel.MatchCount == 0)
						{
                            PageTree.Select(_CombinedPage);
                            // Set after Select because the selection handler resets the flag to
                            // false.
                            _AutoJumpedToAllMatches = true;
                        }
						else
							if (_AutoJumpedToAllMatches)
							{
								var prevSel = _NormallySelectedPage;
                                // After an automatic jump, the remembered page is selected again
                                // only when it now has at least one match.
                                if (prevSel is { MatchCount: > 0 })
								    PageTree.Select(prevSel);
							}
					}

					// A filter with zero matches shows "Could not find any properties matching
					// '…'", while an empty filter never shows this hint.
					if (_CombinedPage != null && matchedCount == 0)
                        NoItemsHint = $"Could not find any properties matching '{value}'";
					else
                        NoItemsHint = null;
				}
			}

            public string NoItemsHint
            {
                get => _NoItemsHint;
                set
                {
                    _NoItemsHint = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// A plain property with no change notification.
            /// </summary>
            public StatusReport LoadStatus { get; set; }
            public ObservableTree<HighlightTree.SearchTreeNode> PageTree { get; }
            public ObservableTree<SettingNode.NodeBase> SettingTree { get; }
			public HighlightTree Collection
			{
				get => _Collection;
				set
				{
					// Replacing the collection rebuilds the page tree from its root nodes, and
					// null leaves the tree empty.
					_Collection = value;
					OnPropertyChanged();
					using(PageTree.DeferUpdates(false))
					{
						PageTree.Nodes.Clear();
						// The combined page went with the cleared nodes; the next filter text inserts a
						// new one.
						_CombinedPage = null;
						if (value != null)
							PageTree.Nodes.AddRange(value.RootNodes);
					}
				}
			}
            internal void ShowAllResults()
            {
				if (_CombinedPage != null)
					PageTree.Select(_CombinedPage);
            }

            class CombinedPageNode : HighlightTree.SearchTreeNode
            {
                public CombinedPageNode(HighlightTree owner) : base(owner, null, "All search results")
                {
                }
                /// <summary>
                /// The combined page returns NoFilter for any text, so it stays visible whatever is
                /// typed, and it has no highlight blocks.
                /// </summary>
                public override FilterResult ApplyTextFilter(string filter) => FilterResult.FromKind(FilterMatchKind.NoFilter);
                public override Dravidor.Core.Text.ColoredTextBlockCollection HighlightBlocks => null;
            }
        }
    }
}
