/*
 * Code-behind for the graph tool window: WPF event handlers that pass clicks, key presses and
 * graph presenter events on to the ModelImpl given to the constructor, which holds all the
 * window's state. Most handlers wrap the model call in a try block so that an exception is
 * reported through ErrorReporter2.ShowError against this control. The preset handlers read the
 * preset from the sender's DataContext, so one handler serves every preset row in a list. The
 * model's RebuildContextMenu is handed to ContextMenuBinder for graphPresenter, and the lambda
 * reads Model each time it runs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dravidor;
using Dravidor.Core.Tools;
using DravidorDevTools.Debugging;

namespace GardaTec.Debugging.ToolWindows
{
    /// <summary>
    /// Interaction logic for GraphToolWindow.xaml
    /// </summary>
    public partial class GraphToolWindow : UserControl
    {
        public GraphToolWindow(ModelImpl model)
        {
            // Model is assigned before InitializeComponent, so any handler or the context-menu
            // lambda that runs while or after the XAML loads finds it set.
            Model = model;
            InitializeComponent();
            ContextMenuBinder.BindContextMenu(graphPresenter, e => Model.RebuildContextMenu(e));
        }

        public ModelImpl Model { get; }

        void CreateNewPreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.CreateNewPreset();
            }
            catch (Exception ex)
            {
                ErrorReporter2.ShowError(this, ex);
            }
        }

        void RenamePreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.RenamePreset();
            }
            catch (Exception ex)
            {
                ErrorReporter2.ShowError(this, ex);
            }
        }

        void DeletePreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only a click whose element carries a GraphPreset as DataContext deletes
                // anything; any other sender or context is ignored without an error.
                var sheet = (sender as FrameworkElement)?.DataContext as RecordManager.GraphPreset;
                if (sheet != null)
                    Model.DeleteSheet(sheet);
            }
            catch (Exception ex)
            {
                ErrorReporter2.ShowError(this, ex);
            }
        }

        void OpenPresetExternally_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The preset comes from the clicked row's DataContext, so the preset opened in
                // another window can differ from the model's SelectedPreset.
                var sheet = (sender as FrameworkElement)?.DataContext as RecordManager.GraphPreset;
                if (sheet != null)
                    Model.OpenSheetExternally(sheet);
            }
            catch (Exception ex)
            {
                ErrorReporter2.ShowError(this, ex);
            }
        }

        void HyperListBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only the Delete key is handled; e.Handled is not set, so the key still bubbles on to
            // other handlers.
            if (e.Key == Key.Delete)
            {
                var listBox = sender as ListBox;
                if (listBox != null)
                {
                    // Only a WatchItem selection is removed; with no selection, or an item of
                    // another type, nothing happens.
                    var node = listBox.SelectedItem as RecordManager.WatchItem;
                    if (node != null)
                        try
                        {
                            node.Remove();
                        }
                        catch (Exception ex)
                        {
                            ErrorReporter2.ShowError(this, ex);
                        }
                }
            }
        }

        void GraphDocumentPresenter_LegendButtonClicked(object sender, SelectionEventArgs2 e)
        {
            try
            {
                // Only the AddNew legend button adds a row; it passes a default request and no
                // preferred colour, and the model throws when no preset is selected, which is
                // shown as an error.
                if (e.Selected == SelectionEventArgs2.ButtonType.AddNew)
                    Model.AddItem(default(WatchExpressionRequest), null);
            }
            catch (Exception ex)
            {
                ErrorReporter2.ShowError(this, ex);
            }
        }

        void AddNewVar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.AddItem(default(WatchExpressionRequest), null);
            }
            catch (Exception ex)
            {
                ErrorReporter2.ShowError(this, ex);
            }
        }

        void ZoomMenu_Loaded(object sender, RoutedEventArgs e)
        {
            // The zoom menu is rebuilt each time it loads, so its check mark matches the current
            // requested range; a sender that is not an ItemsControl is skipped.
            var menu = sender as ItemsControl;
            if (menu != null)
                Model.RecentTimeScopes.InitializeZoomMenu(menu);
        }

        void GraphDocumentPresenter_UpdateOverlayModels(object sender, GraphPointEventArgs e)
        {
            Model.GraphOverlays.UpdateDataHints(e);
        }

        void GraphDocumentPresenter_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Any exception from the overlay handler is discarded without a message, unlike
                // the menu handlers, which report through ErrorReporter2.
                Model.GraphOverlays.OnGraphMouseDoubleClick(e);
            }
            catch
            {
            }
        }

        void ExportData_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.ExportGraphs(null);
            }
            catch (Exception ex)
            {
                ErrorReporter2.ShowError(this, ex);
            }
        }

        private void graphPresenter_ArrangePassCompleted(object sender, DurationEventArgs e)
        {

        }

        void LegendItemMenu_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The legend item menu's first entry must be a MenuItem that acts as the move
                // submenu; it is emptied and refilled on every load, with entries bound to that
                // item's WatchItem, and any failure leaves it empty or unchanged with no message.
                var moveItem = (MenuItem)((ContextMenu)sender).Items[0];
                moveItem.Items.Clear();
                var node = moveItem.DataContext as RecordManager.WatchItem;
                if (node != null)
                {
                    moveItem.Items.Add(ModelImpl.CreateMenuItem("Previous band", () => node.MoveToBand(false)));
                    moveItem.Items.Add(ModelImpl.CreateMenuItem("Next band", () => node.MoveToBand(true)));
                }
            }
            catch
            {
            }
        }

        /// <summary>The menu buttons (chart options, tools, preset, sampling, range functions) open their menu on a click.</summary>
        void ContextMenuButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            // Setting PlacementTarget anchors the menu to the clicked button rather than to the
            // mouse position.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.IsOpen = true;
        }

        /// <summary>A period chosen in the sampling menu becomes the live watch's (or the graph's) update period.</summary>
        void LiveWatchPeriod_Click(object sender, RoutedEventArgs e) => Model.LiveWatchUpdatePeriodText = (string)((MenuItem)sender).Header;

        /// <summary>
        /// The menu item's Header text is parsed by the model; a header that is not an integer
        /// leaves the stored interval unchanged.
        /// </summary>
        void GraphPeriod_Click(object sender, RoutedEventArgs e) => Model.GraphUpdatePeriodText = (string)((MenuItem)sender).Header;

        void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A NaN/NaN range clears the requested range, the same value the model's "Zoom
                // out" context-menu entry sets.
                Model.Document.RequestedRange = new ValueRange(double.NaN, double.NaN);
            }
            catch
            { }
        }

        /// <summary>
        /// Hiding the bar also stores the hint mask in the preferences and saves them, so the bar
        /// stays hidden.
        /// </summary>
        void CloseBar_Click(object sender, EventArgs e)
            => Model.HideTopBar();
    }
}
