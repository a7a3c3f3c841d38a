/*
 * Draws a terminal whose colors follow its connection state, with an optional side bar that shows
 * a timestamp for each line. A color set from the settings is turned into a brush cache, which
 * CreateDeviceBrushes hands to the base presenter. ApplyColors rebuilds that cache, resets the
 * base brushes and repaints. Both ApplyColors and the IsConnected setter end in
 * UpdateColorsFromConnectionState, which picks the background and hides the cursor while
 * disconnected. The timing bar reads each line's timestamp through the shared adapter and formats
 * it with TimingLabelFormat.
 */
using Dravidor.GUI.Portable.AdvancedEditor;
using System;
using Avalonia;
using Avalonia.Media;
using DravidorDevTools.Terminal.LowLevel;

namespace GardaTec.Terminal
{
    public class AdvancedTerminalPresenter : TerminalPresenter
    {
        bool _IsConnected;

        class TimingBar : AddressBarBase
        {
            readonly AdvancedTerminalPresenter _Terminal;
            const double ExtraPadding = 4;

            public TimingBar(AdvancedTerminalPresenter terminal) : base(terminal)
            {
                _Terminal = terminal;
            }

            /// <summary>
            /// The bar's width comes from formatting the current time in the same format; with
            /// "HH:mm:ss" that is 8 characters.
            /// </summary>
            protected override int MaxTextWidthInCharacters => DateTime.Now.ToString(_Terminal.TimingLabelFormat).Length;

            protected override Size MeasureOverride(Size constraint)
            {
                var baseSize = base.MeasureOverride(constraint);
                // The extra 4 units on the right leave room for the separator line drawn in
                // OnRender.
                return new Size(baseSize.Width + ExtraPadding, baseSize.Height);
            }

            protected override string GetLineText(EditorLineContext x)
            {
                if (x.Line is { } line)
                {
                    var attributes = _Terminal._Adapter.GetAttributesForDocumentLine(line.Index);
                    // A line with no timestamp (the default DateTime) gets no label rather than
                    // one such as "00:00:00".
                    if (attributes.Timestamp == default)
                        return null;
                    return attributes.Timestamp.ToString(_Terminal.TimingLabelFormat);
                }
                return null;
            }

            protected override void OnRender(DrawingContext dc)
            {
                base.OnRender(dc);
                // The separator sits inside the right padding, at Bounds.Width - 4.5, and is drawn
                // with the current foreground brush.
                double x = Bounds.Width - ExtraPadding - 0.5;
                dc.DrawLine(new Pen(_Terminal.Foreground, 1), new Point(x, 0), new Point(x, Bounds.Height));
            }
        }

        public string TimingLabelFormat { get; set; } = "HH:mm:ss";

        public AdvancedTerminalPresenter()
        {
            // Line attributes carry the timestamps that the timing bar reads.
            AlwaysNeedsLineAttributes = true;
            // Default settings colors give the presenter a full color set before any later
            // ApplyColors call.
            ApplyColors(new DeviceTerminalSettings().Colors);
        }

        public string Text => _Adapter.AllText;
        public bool IsConnected
        {
            get => _IsConnected;
            set
            {
                // Setting the same value returns early, so colors are only recomputed on a real
                // change.
                if (value == _IsConnected)
                    return;
                _IsConnected = value;
                UpdateColorsFromConnectionState();
            }
        }

        public bool ShowTimingBar
        {
            get => _TimingBar != null;
            set
            {
                // A repeated set does nothing, so a second bar is never added and RemoveEditorBar
                // is never called with null.
                if (value == ShowTimingBar)
                    return;
                if (value)
                {
                    _TimingBar = new TimingBar(this);
                    AddEditorBar(_TimingBar, false);
                }
                else
                {
                    RemoveEditorBar(_TimingBar);
                    _TimingBar = null;
                }
            }
        }


        void UpdateColorsFromConnectionState()
        {
            _Adapter.HideCursor = !_IsConnected;
            var brushes = ProvideDeviceTerminalBrushes();
            // If no brush set is available, only the cursor visibility changes.
            if (brushes != null)
            {
                Background = brushes.GetBrush(_IsConnected ? DeviceTerminalColor.Background : DeviceTerminalColor.Disconnected);
                Foreground = brushes.GetBrush(DeviceTerminalColor.Text);
            }
        }

        TimingBar _TimingBar;

        protected override IEnumBrushes<DeviceTerminalColor> CreateDeviceBrushes()
        {
            // Falls back to the base brush set while the cache is still null.
            return _DeviceBrushCache ?? base.CreateDeviceBrushes();
        }

        DeviceTerminalBrushCache _DeviceBrushCache;

        public void ApplyColors(DeviceTerminalSettings.TerminalColors colors)
        {
            _DeviceBrushCache = new DeviceTerminalBrushCache(colors);
            var selected = colors.SelectionHighlight;
            // A fully transparent highlight is treated as unset and replaced by the default
            // highlight color.
            if (selected.Alpha == 0)
                selected = DeviceTerminalSettings.DefaultSelectionHighlightColor;
            PortableTheme.TextHighlight = selected.ToBrush();
            // The order matters: the new cache must exist before the base cache is reset, so that
            // rebuilding the brushes picks it up, and only then are the connection colors applied
            // and everything repainted.
            ResetBrushCache();
            UpdateColorsFromConnectionState();
            InvalidateEverything();
        }

        class DeviceTerminalBrushCache : IEnumBrushes<DeviceTerminalColor>
        {
            readonly SolidColorBrush _Background, _Disconnected, _Text, _Echo, _Inactive;

            public DeviceTerminalBrushCache(DeviceTerminalSettings.TerminalColors config)
            {
                _Background = config.Background.ToBrush();
                _Disconnected = config.Disconnected.ToBrush();
                _Text = config.Text.ToBrush();
                _Echo = config.Echo.ToBrush();
                _Inactive = config.Inactive.ToBrush();
            }
            
            /// <summary>
            /// GrayedOutText maps to the Inactive color; any value not listed returns null.
            /// </summary>
            public IBrush GetBrush(DeviceTerminalColor name)
            {
                switch (name)
                {
                    case DeviceTerminalColor.Background:
                        return _Background;
                    case DeviceTerminalColor.Disconnected:
                        return _Disconnected;
                    case DeviceTerminalColor.Text:
                        return _Text;
                    case DeviceTerminalColor.Echo:
                        return _Echo;
                    case DeviceTerminalColor.GrayedOutText:
                        return _Inactive;
                    default:
                        return null;
                }
            }
        }
    }
}
