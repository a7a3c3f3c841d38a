/*
 * Holds the default colors and sizes for the tab list popup, the dock buttons and the dock-area
 * preview, and owns the tab header theme. Each setter stores its value and then raises a change
 * notification. The split pen is built lazily from the split brush and is rebuilt after that brush
 * changes.
 */
using System.Windows.Media;

namespace Dravidor.DockingFramework
{
    public class TabControlTheme : Dravidor.Core.Tools.NotifyPropertyChangedImpl
    {
        /// <summary>
        /// Get-only, so the header theme instance can't be replaced; callers change its properties
        /// instead.
        /// </summary>
        public TabHeaderTheme TabHeaderTheme { get; } = new TabHeaderTheme();

        private SolidColorBrush _tabListPopupBackground = "#292a2f".CreateBrush();
        public SolidColorBrush TabListPopupBackground
        {
            get => _tabListPopupBackground; set
            {
                _tabListPopupBackground = value;
                OnPropertyChanged(nameof(TabListPopupBackground));
            }
        }

        private SolidColorBrush _tabListPopupBorder = "#46474e".CreateBrush();
        public SolidColorBrush TabListPopupBorder
        {
            get => _tabListPopupBorder; set
            {
                _tabListPopupBorder = value; OnPropertyChanged(nameof(TabListPopupBorder));
            }
        }

        private SolidColorBrush _activeTabListItemText = "#dde3ed".CreateBrush();
        public SolidColorBrush ActiveTabListItemText { get => _activeTabListItemText; set { _activeTabListItemText = value; OnPropertyChanged(nameof(ActiveTabListItemText)); } }

        private SolidColorBrush _inactiveTabListItemText = "#dde3ed".CreateBrush();
        public SolidColorBrush InactiveTabListItemText { get => _inactiveTabListItemText; set { _inactiveTabListItemText = value; OnPropertyChanged(nameof(InactiveTabListItemText)); } }

        private SolidColorBrush _activeTabListItemFill = "#197532".CreateBrush();
        public SolidColorBrush ActiveTabListItemFill { get => _activeTabListItemFill; set { _activeTabListItemFill = value; OnPropertyChanged(nameof(ActiveTabListItemFill)); } }

        private int _dockButtonSize = 32;
        public int DockButtonSize { get => _dockButtonSize; set { _dockButtonSize = value; OnPropertyChanged(nameof(DockButtonSize)); } }
        private int _dockButtonSpacing = 8;
        public int DockButtonSpacing { get => _dockButtonSpacing; set { _dockButtonSpacing = value; OnPropertyChanged(nameof(DockButtonSpacing)); } }
        /// <summary>
        /// Eight hex digits, so the first pair is alpha and the highlight is partly transparent.
        /// </summary>
        private SolidColorBrush _dockAreaHighlight = "#642e8ede".CreateBrush();
        public SolidColorBrush DockAreaHighlight { get => _dockAreaHighlight; set { _dockAreaHighlight = value; OnPropertyChanged(nameof(DockAreaHighlight)); } }
        private SolidColorBrush _dockAreaSplitBrush = "#000000".CreateBrush();
        /// <summary>
        /// The cached pen is cleared before notifying, so a handler that reads DockAreaSplitPen in
        /// response gets a pen built from the new brush.
        /// </summary>
        public SolidColorBrush DockAreaSplitBrush { get => _dockAreaSplitBrush; set { _dockAreaSplitBrush = value; _DockAreaSplitPen = null; OnPropertyChanged(nameof(DockAreaSplitBrush)); } }

        private Pen _DockAreaSplitPen;
        /// <summary>
        /// Built on first read as a one-unit dotted pen. Only the DockAreaSplitBrush setter clears
        /// the cache, so the pen is created again only after that brush is replaced.
        /// </summary>
        public Pen DockAreaSplitPen => _DockAreaSplitPen ?? (_DockAreaSplitPen = new Pen(DockAreaSplitBrush, 1) { DashStyle = DashStyles.Dot });
    }
}
