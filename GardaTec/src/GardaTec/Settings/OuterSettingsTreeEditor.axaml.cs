using Avalonia.Controls;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Dravidor.Core.Tools;
using Dravidor.Core.Text;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace GardaTec.Settings;
#nullable disable
public class OuterSettingsTreeEditor : UserControl
{
    public OuterSettingsTreeEditor()
    {
        Model = new ModelImpl();
        InitializeComponent();
    }
    public ModelImpl Model { get; }

    void LocateItem_Click(object sender, RoutedEventArgs e)
    {
        LocateItem?.Invoke(this, EventArgs.Empty);
    }

    private void BasicFilterBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            this.DispatchOnUIThread(Model.ShowAllResults);
        }
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.2.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }

    public event EventHandler LocateItem;
    
    public class ModelImpl : NotifyPropertyChangedImpl
    {
        const string SelectPageHint = "Please select a property page first";

        string _Title, _GoToLinkText = "Locate in the Files window...", _FilterText, _NoItemsHint = SelectPageHint;
        CombinedPageNode _CombinedPage;
        Settings.Implementation.SettingsPageCollection _Collection;
        Settings.Implementation.PageNode _NormallySelectedPage;
        bool _AutoJumpedToAllMatches;


        public DualTreeNode<Settings.Implementation.PageNode> PageTree { get; } = new(true);

        public DualTreeNode<Xml.NodeBase> SettingTree { get; } = new(true);

        public ModelImpl()
        {
            PageTree.SelectionChanged += PageTree_SelectionChanged;
        }

        private void PageTree_SelectionChanged(object sender, SelectionEventArgs<Settings.Implementation.PageNode> e)
        {
            _AutoJumpedToAllMatches = false; //This is bug-prone, but likely to be OK, because page tree changes are due to user actions.
            if (e.NewPage is CombinedPageNode)
            {
                using var suspender = SettingTree.DeferPropertyUpdates();

                SettingTree.RootItems.Clear();
                _Collection?.FillCombinedTreeForAllPages(SettingTree.RootItems);
            }
            else
            {
                _NormallySelectedPage = PageTree.SelectedPage;
                using var suspender = SettingTree.DeferPropertyUpdates();

                SettingTree.RootItems.Clear();
                if (e.NewPage?.RootItems != null)
                    SettingTree.RootItems.AddRange(e.NewPage.RootItems);
            }

            SettingTree.SelectedPage = null; //Page from the current/old tree is most likely invalid.
            if (SettingTree.RootItems.Count == 0)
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
                OnPropertyChanged(nameof(Title));
            }
        }

        public string GoToLinkText
        {
            get => _GoToLinkText;
            set
            {
                _GoToLinkText = value;
                OnPropertyChanged(nameof(GoToLinkText));
            }
        }

        public string FilterText
        {
            get => _FilterText;
            set
            {
                _FilterText = value;
                OnPropertyChanged(nameof(FilterText));
                if (_Collection == null)
                    return;

                if (!string.IsNullOrEmpty(value))
                {
                    if (_CombinedPage == null)
                    {
                        _CombinedPage = new CombinedPageNode(_Collection);
                        PageTree.RootItems.Insert(0, _CombinedPage);
                    }
                }
                else   //Value is empty
                {
                    if (_CombinedPage != null)
                    {
                        PageTree.RootItems.Remove(_CombinedPage);
                        _CombinedPage = null;
                        PageTree.SelectedPage = _NormallySelectedPage;
                    }
                }

                SettingTree.ApplyTextFilter(value);
                var matchCount = _Collection?.ApplyTextFilterToAllPages(value);
                PageTree.ApplyTextFilter(value);

                if (_CombinedPage != null)
                {
                    if (PageTree.SelectedPage is not { } selectedPage || selectedPage.MatchingNodeCount == 0)
                    {
                        PageTree.SelectedPage = _CombinedPage;
                        _AutoJumpedToAllMatches = true;
                    }
                    else
                    {
                        if (_AutoJumpedToAllMatches && (_NormallySelectedPage?.MatchingNodeCount is > 0)) //No threshold check because of filter flickering issues
                            PageTree.SelectedPage = _NormallySelectedPage;
                    }
                }

                if (_CombinedPage != null && matchCount == 0)
                    NoItemsHint = "Could not find any properties matching '" + value + "'";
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
                OnPropertyChanged(nameof(NoItemsHint));
            }
        }

        public Settings.LoadingStatus LoadStatus { get; set; }

        public Settings.Implementation.SettingsPageCollection Collection
        {
            get => _Collection;
            set
            {
                _Collection = value;
                OnPropertyChanged(nameof(Collection));
                using var suspender = PageTree.DeferPropertyUpdates();
                PageTree.RootItems.Clear();
                // The combined page went with the cleared nodes; the next filter text inserts a
                // new one.
                _CombinedPage = null;
                if (value != null)
                    PageTree.RootItems.AddRange(value.RootItems);
            }
        }

        internal void ShowAllResults()
        {
            if (_CombinedPage != null)
                PageTree.SelectedPage = _CombinedPage;
        }


        class CombinedPageNode : Settings.Implementation.PageNode
        {
            public CombinedPageNode(Settings.Implementation.SettingsPageCollection collection) : base(collection, null, "All search results")
            {
            }
            public override MatchBlock ApplyTextFilter(string filter) => MatchBlock.Always(0);
            public override ColoredTextBlockCollection HighlightBlocks => null;
        }
    }
}
