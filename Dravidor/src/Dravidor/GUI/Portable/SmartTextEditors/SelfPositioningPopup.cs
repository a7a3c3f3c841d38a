/*
 * Shows a completion panel in an Avalonia popup placed against a target control. The constructor
 * sets the panel as the popup's child, gives the panel a reference back to the popup, and
 * registers PositionPopup as the custom placement callback. OpenPopup limits MaxHeight to the
 * screen space above or below the target and then opens the popup; Avalonia uses PositionPopup to
 * place it at the cursor's x on the target's bottom edge.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Layout;

namespace Dravidor.GUI.Portable.SmartTextEditors
{
    /// <summary>
    /// A popup that limits its height to the screen area when opened
    /// and places itself at the text cursor of its placement target.
    /// </summary>
    public class SelfPositioningPopup : Popup
    {
        public readonly BasicCompletionPopup CompletionPopup;
        readonly VerticalAlignment _preferAlignment;

        public SelfPositioningPopup(BasicCompletionPopup pnl, Control placementTarget, VerticalAlignment preferAlignment)
        {
            Placement = PlacementMode.Custom;
            PlacementTarget = placementTarget;
            CustomPopupPlacementCallback += PositionPopup;

            Child = CompletionPopup = pnl;
            pnl.Popup = this;
            _preferAlignment = preferAlignment;
        }

        public void OpenPopup(VerticalAlignment preferAlignment, Point charPosition = default)
        {
            // An open popup is left as it is, so its height is not recomputed while it is showing.
            if (IsOpen)
                return;

            try
            {
                // Top measures from the character's screen y up to the screen's top, with a floor
                // of 200; a character at y 150 on a screen starting at 0 gives 150, so 200 is
                // used.
                if (preferAlignment == VerticalAlignment.Top)
                {
                    var pt = PlacementTarget!.PointToScreen(charPosition);
                    var r2 = WindowScreenHelper.GetScreenBoundsForVisual(PlacementTarget);

                    if (r2.HasValue)
                        MaxHeight = Math.Max(200, (pt.Y - r2.Value.TopLeft.Y));
                }
                else
                {
                    // Other alignments measure from the target's bottom edge down to the screen
                    // bottom, again with a floor of 200.
                    var bottomOffset = KeyEventHooks.GetHeight(PlacementTarget!);
                    var pt = PlacementTarget!.PointToScreen(new Point(0, bottomOffset));
                    var r2 = WindowScreenHelper.GetScreenBoundsForVisual(PlacementTarget);

                    if (r2.HasValue)
                        MaxHeight = Math.Max(200, (r2.Value.Bottom - pt.Y));
                }
            }
            catch
            {
                // If the screen bounds come back empty, MaxHeight keeps its previous value.
                MaxHeight = 200;
            }

            IsOpen = true;
        }

        void PositionPopup(CustomPopupPlacement p)
        {
            var anchor = PlacementTarget;
            if (anchor == null)
                return;

            double horizontalOffset = 0;
            // Only a SmartTextBox whose anchor index lies within 0..Text.Length gets an offset;
            // any other target puts the popup at its left edge.
            if (anchor is SmartTextBox stb && stb.AnchorCursorPosition >= 0 && stb.Text != null && stb.AnchorCursorPosition <= stb.Text.Length)
            {
                try
                {
                    horizontalOffset = stb.TextPositionToX(stb.AnchorCursorPosition);
                }
                catch { }
            }

            // Anchor at the cursor x position on the bottom edge of the target
            p.Gravity = PopupGravity.Bottom | PopupGravity.Right;
            p.Anchor = PopupAnchor.Bottom | PopupAnchor.Left;
            p.Offset = new Point(horizontalOffset, 0);
        }
    }
}
