/*
 * Holds the integer spacing values used to lay out tab and dock headers. Each settable property
 * stores the new value and then raises a change notification through the base class, so bound
 * layouts can pick it up. Setters neither compare with the old value nor check ranges, so repeated
 * or negative values are stored and announced as given.
 */
namespace Dravidor.DockingFramework
{
    /// <summary>
    /// A class, so every holder of the same instance sees the same values; TabHeaderTheme exposes
    /// one through its get-only Padding property.
    /// </summary>
    public class HeaderPaddings : Dravidor.Core.Tools.NotifyPropertyChangedImpl
    {
        private int _HeaderBarHeight = 2;
        public int HeaderBarHeight { get => _HeaderBarHeight; set { _HeaderBarHeight = value; OnPropertyChanged(nameof(HeaderBarHeight)); } }

        private int _HorizontalTextPadding = 10;
        public int HorizontalTextPadding { get => _HorizontalTextPadding; set { _HorizontalTextPadding = value; OnPropertyChanged(nameof(HorizontalTextPadding)); } }
        
        private int _VerticalTextPadding = 9;
        public int VerticalTextPadding { get => _VerticalTextPadding; set { _VerticalTextPadding = value; OnPropertyChanged(nameof(VerticalTextPadding)); } }
        
        private int _CloseButtonPadding = 10;
        public int CloseButtonPadding { get => _CloseButtonPadding; set { _CloseButtonPadding = value; OnPropertyChanged(nameof(CloseButtonPadding)); } }
        
        private int _HorizontalTabSpacing = 2;
        public int HorizontalTabSpacing { get => _HorizontalTabSpacing; set { _HorizontalTabSpacing = value; OnPropertyChanged(nameof(HorizontalTabSpacing)); } }
        
        private int _VerticalTabSpacing = 15;
        public int VerticalTabSpacing { get => _VerticalTabSpacing; set { _VerticalTabSpacing = value; OnPropertyChanged(nameof(VerticalTabSpacing)); } }
        private int _OuterPadding = 2;
        public int OuterPadding { get => _OuterPadding; set { _OuterPadding = value; OnPropertyChanged(nameof(OuterPadding)); } }

        private int _DropdownButtonPadding = 10;
        public int DropdownButtonPadding { get => _DropdownButtonPadding; set { _DropdownButtonPadding = value; OnPropertyChanged(nameof(DropdownButtonPadding)); } }

        /// <summary>
        /// Fixed at zero, with no setter and no notification, so it can't be changed through this
        /// object.
        /// </summary>
        public int SideDockBarWidth => 0;

        /// <summary>
        /// Backing field names differ from the property names here and below; the notifications use
        /// the property names through nameof, which is what bindings listen for.
        /// </summary>
        private int _VerticalHeaderPadding = 7;
        public int VerticalDockHeaderPadding { get => _VerticalHeaderPadding; set { _VerticalHeaderPadding = value; OnPropertyChanged(nameof(VerticalDockHeaderPadding)); } }
        private int _TabHeaderImagePadding = 4;
        public int TabHeaderImagePadding { get => _TabHeaderImagePadding; set { _TabHeaderImagePadding = value; OnPropertyChanged(nameof(TabHeaderImagePadding)); } }

        private int _HorizontalHeaderPadding = 10;
        public int HorizontalDockHeaderPadding { get => _HorizontalHeaderPadding; set { _HorizontalHeaderPadding = value; OnPropertyChanged(nameof(HorizontalDockHeaderPadding)); } }

        private int _DockHeaderPinButtonPadding = 10;
        public int DockHeaderPinButtonPadding { get => _DockHeaderPinButtonPadding; set { _DockHeaderPinButtonPadding = value; OnPropertyChanged(nameof(DockHeaderPinButtonPadding)); } }

        private int _DockHeaderCloseButtonPadding = 10;
        public int DockHeaderCloseButtonPadding { get => _DockHeaderCloseButtonPadding; set { _DockHeaderCloseButtonPadding = value; OnPropertyChanged(nameof(DockHeaderCloseButtonPadding)); } }
    }
}
