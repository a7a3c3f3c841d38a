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
        /// <summary>
        /// Model is assigned before InitializeComponent because the XAML binds through Model, and
        /// the context-menu binder's callback reads Model as well.
        /// </summary>
        public GraphToolWindow(ModelImpl model)
        {
            Model = model;
            InitializeComponent();
            // The graph presenter's context menu is rebuilt from the model each time, so its items
            // reflect the current selection, zoom and format settings.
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
                this.ShowError(ex);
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
                this.ShowError(ex);
            }
        }

        void DeletePreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The preset comes from the DataContext of the clicked element, not from
                // SelectedPreset. A sender without a GraphPreset context is ignored.
                var sheet = (sender as FrameworkElement)?.DataContext as RecordManager.GraphPreset;
                if (sheet != null)
                    Model.DeleteSheet(sheet);
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
            }
        }

        void OpenPresetExternally_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // As with delete, the preset is taken from the clicked element's DataContext, so
                // it can differ from the selected preset.
                var sheet = (sender as FrameworkElement)?.DataContext as RecordManager.GraphPreset;
                if (sheet != null)
                    Model.OpenSheetExternally(sheet);
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
            }
        }

        /// <summary>
        /// This runs on PreviewKeyDown, so Delete removes the selected watch item before the list
        /// box's own Delete key binding sees it.
        /// </summary>
        void HyperListBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                var listBox = sender as ListBox;
                if (listBox != null)
                {
                    var node = listBox.SelectedItem as RecordManager.WatchItem;
                    if (node != null)
                        try
                        {
                            node.Remove();
                        }
                        catch (Exception ex)
                        {
                            this.ShowError(ex);
                        }
                }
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
                this.ShowError(ex);
            }
        }

        /// <summary>The zoom button opens its menu of trailing windows.</summary>
        void ZoomButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.ContextMenu != null)
            {
                Model.RecentTimeScopes.InitializeZoomMenu(button.ContextMenu);
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.IsOpen = true;
            }
        }

        void ZoomMenu_Loaded(object sender, RoutedEventArgs e)
        {
            var menu = sender as ContextMenu;
            if (menu != null)
                Model.RecentTimeScopes.InitializeZoomMenu(menu);
        }

        void GraphDocumentPresenter_UpdateOverlayModels(object sender, GraphPointEventArgs e)
        {
            Model.GraphOverlays.UpdateDataHints(e);
        }

        /// <summary>
        /// Any failure from the overlay's double-click handling is swallowed, so a mouse press on
        /// the graph never raises an error dialog.
        /// </summary>
        void GraphDocumentPresenter_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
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
                this.ShowError(ex);
            }
        }


        /// <summary>
        /// The legend row's menu is built each time it opens, for the row it belongs to: move the
        /// row to the previous or next band, hide or show it, remove it.
        /// </summary>
        void LegendItemMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (!(sender is ContextMenu menu))
                return;
            menu.Items.Clear();
            if (!(menu.DataContext is RecordManager.WatchItem node))
                return;
            menu.Items.Add(MakeItem("Move to the previous band", () => node.MoveToBand(false)));
            menu.Items.Add(MakeItem("Move to the next band", () => node.MoveToBand(true)));
            menu.Items.Add(MakeItem(node.IsHidden ? "Show" : "Hide", () => Model.SetHidden(node, !node.IsHidden)));
            menu.Items.Add(new Separator());
            menu.Items.Add(MakeItem("Remove", () => node.Remove()));
        }

        MenuItem MakeItem(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (s, e) =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    this.ShowError(ex);
                }
            };
            return item;
        }

        /// <summary>Enter in a legend row's expression box plots the typed expression in that row.</summary>
        void LegendExpression_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || !(sender is TextBox box) || !(box.DataContext is RecordManager.WatchItem node))
                return;
            try
            {
                Model.SetExpression(node, box.Text);
                e.Handled = true;
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
            }
        }

        void ExportMenu_Click(object sender, RoutedEventArgs e) => ExportData_Click(sender, e);

        void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A NaN/NaN range means no requested range, which zooms out to fit all data.
                Model.Document.RequestedRange = new ValueRange(double.NaN, double.NaN);
            }
            catch
            { }
        }

        /// <summary>
        /// Closing the bar also stores a preference, so the hint stays hidden later.
        /// </summary>
        void CloseBar_Click(object sender, RoutedEventArgs e)
            => Model.HideTopBar();
    }
}
