/*
 * Supplies the brushes, sizes and paddings used to draw tab headers, splitters, vertical tab bars
 * and the overflow menu. Each setter raises a change notification after storing its value.
 * GetPenPair hands out outline pens that are built lazily from the active and hovered text brushes
 * and then kept. OnImportCompleted raises ImportCompleted so listeners can react when a caller
 * signals that an import is done.
 */
using System;
using System.Windows.Media;

namespace Dravidor.DockingFramework
{
    public class TabHeaderTheme : Dravidor.Core.Tools.NotifyPropertyChangedImpl, ITabHeaderStyle
    {
        /// <summary>
        /// Get-only, so the paddings object lives as long as this theme and is changed through its
        /// own properties.
        /// </summary>
        public HeaderPaddings Padding { get;  } = new HeaderPaddings();

        private Brush _background = "#1e1f20".CreateBrush();
        public Brush Background { get => _background; set { _background = value; OnPropertyChanged(nameof(Background)); } }

        private Brush _SplitterFill = "#313239".CreateBrush();

        public Brush SplitterFill { get => _SplitterFill; set { _SplitterFill = value; OnPropertyChanged(nameof(SplitterFill)); } }
        /// <summary>
        /// An int, unlike the brushes around it; like every setter here, it makes no range check.
        /// </summary>
        private int _SplitterSize = 4;
        public int SplitterSize { get => _SplitterSize; set { _SplitterSize = value; OnPropertyChanged(nameof(SplitterSize)); } }

        private Brush _activeSelectedTabText = "#000000".CreateBrush();
        


        public Brush ActiveSelectedTabText { get => _activeSelectedTabText; set { _activeSelectedTabText = value; OnPropertyChanged(nameof(ActiveSelectedTabText)); } }
        private Brush _activeSelectedTabFill = "#197532".CreateBrush();
        
        public Brush ActiveSelectedTabFill { get => _activeSelectedTabFill; set { _activeSelectedTabFill = value; OnPropertyChanged(nameof(ActiveSelectedTabFill)); } }


        private Brush _inactiveSelectedTabText = "#dde3ed".CreateBrush();

        public Brush InactiveSelectedTabText { get => _inactiveSelectedTabText; set { _inactiveSelectedTabText = value; OnPropertyChanged(nameof(InactiveSelectedTabText)); } }
        private Brush _inactiveSelectedTabFill = "#3d3e43".CreateBrush();

        public Brush InactiveSelectedTabFill { get => _inactiveSelectedTabFill; set { _inactiveSelectedTabFill = value; OnPropertyChanged(nameof(InactiveSelectedTabFill)); } }

        private Brush _normalTabText = "#dde3ed".CreateBrush();
        public Brush NormalTabText { get => _normalTabText; set { _normalTabText = value; OnPropertyChanged(nameof(NormalTabText)); } }
        private Brush _normalTabFill = "#292a2f".CreateBrush();
        
        public Brush NormalTabFill { get => _normalTabFill; set { _normalTabFill = value; OnPropertyChanged(nameof(NormalTabFill)); } }

        private Brush _hoveredTabText = "#e7edf7".CreateBrush();
        public Brush HoveredTabText { get => _hoveredTabText; set { _hoveredTabText = value; OnPropertyChanged(nameof(HoveredTabText)); } }
        private Brush _hoveredTabFill = "#3d3e43".CreateBrush();
        
        public Brush HoveredTabFill { get => _hoveredTabFill; set { _hoveredTabFill = value; OnPropertyChanged(nameof(HoveredTabFill)); } }

        private Brush _verticalTabText = "#ffffff".CreateBrush();
        public Brush VerticalTabText { get => _verticalTabText; set { _verticalTabText = value; OnPropertyChanged(nameof(VerticalTabText)); } }

        private Brush _inactiveVerticalTabBar = "#3b4f81".CreateBrush();
        public Brush InactiveVerticalTabBar
        {
            get => _inactiveVerticalTabBar; set
            {
                _inactiveVerticalTabBar = value;
                OnPropertyChanged(nameof(InactiveVerticalTabBar));
            }
        }
        private Brush _activeVerticalTabBar = "#bbc6f1".CreateBrush();
        public Brush ActiveVerticalTabBar
        {
            get => _activeVerticalTabBar; set
            {
                _activeVerticalTabBar = value;
                OnPropertyChanged(nameof(ActiveVerticalTabBar));
            }
        }

        private Brush _overflowButtonText = "#d9e0f8".CreateBrush();
        public Brush OverflowButtonText { get => _overflowButtonText; set { _overflowButtonText = value; OnPropertyChanged(nameof(OverflowButtonText)); } }

        private Brush _overflowInactiveItemText = "#000000".CreateBrush();
        public Brush OverflowInactiveItemText { get => _overflowInactiveItemText; set { _overflowInactiveItemText = value; OnPropertyChanged(nameof(OverflowInactiveItemText)); } }

        private Brush _overflowInactiveItemBackground = "#e9eeff".CreateBrush(); 
        public Brush OverflowInactiveItemBackground { get => _overflowInactiveItemBackground; set { _overflowInactiveItemBackground = value; OnPropertyChanged(nameof(OverflowInactiveItemBackground)); } }

        private Brush _overflowHoveredItemText = "#000000".CreateBrush();
        public Brush OverflowHoveredItemText { get => _overflowHoveredItemText; set { _overflowHoveredItemText = value; OnPropertyChanged(nameof(OverflowHoveredItemText)); } }

        private Brush _overflowHoveredItemBackground = "#b1c5ff".CreateBrush();
        public Brush OverflowHoveredItemBackground { get => _overflowHoveredItemBackground; set { _overflowHoveredItemBackground = value; OnPropertyChanged(nameof(OverflowHoveredItemBackground)); } }

        /// <summary>
        /// These are mutable structs held in fields. GetPenPair calls Provide on the fields
        /// themselves, so the pens it creates are stored here and not in a temporary copy.
        /// </summary>
        PenPair _ActiveTabPens, _HoveredTabPens;

        /// <summary>
        /// Both pairs are filled on every call, whichever one is requested. When selected is true
        /// it returns the pair built from ActiveSelectedTabText, otherwise the pair built from
        /// HoveredTabText. The pair is returned by value, but it holds references to the same
        /// cached Pen objects.
        /// </summary>
        public PenPair GetPenPair(bool selected)
        {
            // Once filled, pens keep the brush they were made with. The text brush setters don't
            // clear them, so a brush assigned after the first call doesn't reach these pens.
            _ActiveTabPens.Provide(ActiveSelectedTabText);
            _HoveredTabPens.Provide(HoveredTabText);
            return selected ? _ActiveTabPens : _HoveredTabPens;
        }

        /// <summary>
        /// Raises ImportCompleted with empty arguments; when there are no subscribers, the
        /// null-conditional call does nothing.
        /// </summary>
        public void OnImportCompleted()
        {
            ImportCompleted?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler ImportCompleted;

        public struct PenPair
        {
            /// <summary>
            /// Normal is one unit thick and Bold is two, and both are drawn with the same brush.
            /// </summary>
            public Pen Normal, Bold;
            /// <summary>
            /// Clearing both makes the next Provide build new pens from whatever brush it is given.
            /// </summary>
            public void Reset() { Normal = Bold = null; }
            public void Provide(Brush brush)
            {
                // Each pen is created only while its field is null, so repeated calls leave
                // existing pens as they are; a null brush falls back to black.
                if (Normal == null)
                    Normal = new Pen(brush ?? Brushes.Black, 1);
                if (Bold == null)
                    Bold = new Pen(brush ?? Brushes.Black, 2);
            }
        }
    }
}

/// <summary>
/// Root object exposing one TabControlTheme, which in turn owns the tab header theme and its
/// paddings. The get-only property keeps that instance fixed for the host's lifetime.
/// </summary>
public class ThemeHost
{
    public Dravidor.DockingFramework.TabControlTheme TabControl { get; } = new Dravidor.DockingFramework.TabControlTheme();
}
