/*
 * Shows a modal WPF window where the user picks an item template, a target folder and a file name
 * for a new project item. Run builds a ControllerImpl from the items, starting folder and
 * callbacks, and lets callbacks that support it choose the first selection. It then shows the
 * window and turns the outcome into a RunResult, or throws OperationCanceledException if the
 * window was not closed by OK or double-click. ControllerImpl keeps ItemName in step with the
 * selected item and folder by asking the callbacks for a free name whenever either changes.
 * ProjectItemCallbacks produces those names by probing the file system for numbered variants.
 */
using GardaTec.Dialogs;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DravidorDevTools;
using Dravidor;
using System.IO;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Dialogs;

namespace GardaTec.Dialogs
{
    public partial class AddNewProjectItemWindow : Window
    {
        public ControllerImpl Controller { get; }
        /// <summary>
        /// Set only by the OK button and by double-clicking an item. Run reads it after ShowDialog
        /// returns, so any other way of closing counts as a cancel.
        /// </summary>
        bool _OKPressed;
        public AddNewProjectItemWindow(ControllerImpl controller)
        {
            Controller = controller;
            InitializeComponent();
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            Controller.Browse();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            _OKPressed = true;
            Close();
        }

        public static RunResult Run(ErrorReporter2 service, Item[] items, string initialDirectory, INewProjectWindowItemCallbacks callbacks, string title = null)
        {
            // The initializer assigns ItemLocation before Callbacks. This works only because
            // nothing is selected yet: the setter then sets ItemName to "" and never touches
            // Callbacks.
            var controller = new ControllerImpl
            {
                Items = items,
                ItemLocation = initialDirectory,
                Callbacks = callbacks
            };

            if (title != null)
                controller.WindowTitle = title;

            // Only the extended callback interface can preselect an item. Assigning SelectedItem
            // also fills ItemName through GetUniqueItemName. A null result leaves nothing
            // selected.
            if (callbacks is INewProjectWindowItemCallbacks2 cb2)
            {
                var si = cb2.GetInitialSelection(items);
                controller.SelectedItem = si;
            }
            var wnd = new AddNewProjectItemWindow(controller);
            wnd.ShowDialog();

            if (!wnd._OKPressed)
                throw new OperationCanceledException();
            // If OK was pressed with nothing selected, ExportResult throws "No item selected"
            // rather than a cancellation exception.
            return controller.ExportResult();
        }

        private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click counts as OK only when an Item is actually selected, so
            // double-clicking empty space does nothing.
            if ((sender as ListBox)?.SelectedItem is Item)
            {
                _OKPressed = true;
                Close();
            }
        }

        /// <summary>
        /// Closes without setting _OKPressed, so Run throws OperationCanceledException.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public enum ItemType
        {
            GenericFile,
            CPlusPlusFile,
            Executable,
            StaticLibrary,
            SharedLibrary,
            ArduinoFile,
            ImportedFolder,
            UnitTest,
            Qt,
            Custom,
        }

        public struct RunResult
        {
            public Item Item;
            public string Location;
            public string FinalName;
        }

        /// <summary>
        /// GetUniqueItemName receives the current folder and the template's FileNameBase.
        /// BrowseForFolder returns null to keep the current folder.
        /// </summary>
        public interface INewProjectWindowItemCallbacks
        {
            string GetUniqueItemName(string folder, string desiredName);
            string BrowseForFolder(string location);
        }

        public interface INewProjectWindowItemCallbacks2 : INewProjectWindowItemCallbacks
        {
            Item GetInitialSelection(Item[] items);
        }

        public class Item
        {
            public Item() { }
            public object Tag { get; set; }
            public ItemType Type { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Template name used to build the unique default name. ExportResult also borrows its
            /// extension when the typed name has none.
            /// </summary>
            public string FileNameBase { get; set; }
            public ImageSource CustomIconSource { get; set; }
            public override string ToString()
            {
                return Name;
            }
        }

        public partial class ControllerImpl : INotifyPropertyChanged
        {
            public Item[] Items { get; set; }

            public INewProjectWindowItemCallbacks Callbacks;

            public string ItemName { get; set; }

            public string WindowTitle { get; set; }

            public string WorkspaceNameLabel { get; set; }

            bool _ShowSolutionFields;
            public bool ShowSolutionFields
            {
                get => _ShowSolutionFields;
                set
                {
                    _ShowSolutionFields = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowSolutionFields)));
                }
            }

            Item _SelectedItem;
            public Item SelectedItem
            {
                get => _SelectedItem;
                set
                {
                    // Returns early on the same reference, so reselecting the current item does
                    // not overwrite an edited ItemName.
                    if (value == _SelectedItem)
                        return;
                    _SelectedItem = value;
                    // CanProceed is computed from _SelectedItem and has no setter, so its change
                    // is announced here.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanProceed)));
                    if (value == null)
                        ItemName = "";
                    else
                        ItemName = Callbacks.GetUniqueItemName(ItemLocation, value.FileNameBase);
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ItemName)));
                }
            }

            public bool CanProceed => _SelectedItem != null;

            string _ItemLocation;
            public string ItemLocation
            {
                get => _ItemLocation;
                set
                {
                    _ItemLocation = value;
                    // A new folder always regenerates ItemName for that folder, replacing any
                    // typed name. This setter does not announce ItemLocation itself.
                    if (_SelectedItem == null)
                        ItemName = "";
                    else
                        ItemName = Callbacks.GetUniqueItemName(ItemLocation, _SelectedItem.FileNameBase);
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ItemName)));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public void Browse()
            {
                // Exceptions from the folder dialog or from the name lookup run by the
                // ItemLocation setter are swallowed and the window stays open. If the lookup
                // throws, _ItemLocation has already changed but ItemName keeps its old value.
                try
                {
                    var newLocation = Callbacks.BrowseForFolder(ItemLocation);
                    if (newLocation != null)
                    {
                        ItemLocation = newLocation;
                        // Raised here because the ItemLocation setter only announces ItemName.
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ItemLocation)));
                    }
                }
                catch
                {
                }
            }

            public RunResult ExportResult()
            {
                if (_SelectedItem == null)
                    throw new Exception("No item selected");
                // Fills in a missing extension from the template. For example, ItemName "main"
                // with FileNameBase "source.cpp" gives "main.cpp", while "main.c" is kept as
                // typed.
                var name = ItemName ?? "";
                if (FileNameHelper.GetExtension(name) == "")
                {
                    if (_SelectedItem?.FileNameBase != null)
                        name += FileNameHelper.GetExtension(_SelectedItem.FileNameBase);
                }

                return new RunResult
                {
                    Item = _SelectedItem,
                    FinalName = name,
                    Location = ItemLocation,
                };
            }
        }
    }
}

public class ProjectItemCallbacks : AddNewProjectItemWindow.INewProjectWindowItemCallbacks
{
    readonly ErrorReporter2 _Service;

    public ProjectItemCallbacks(ErrorReporter2 service)
    {
        _Service = service;
    }

    public string BrowseForFolder(string initialFolder)
    {
        return WpfCommonDialogs.SelectFolder("Select Folder", initialFolder);
    }

    public string GetUniqueItemName(string dir, string baseItemFilename)
    {
        var nameWithoutExtension = FileNameHelper.GetFileNameWithoutExtension(baseItemFilename);
        var extension = FileNameHelper.GetExtension(baseItemFilename);

        // Tries suffixes 1 through 99 and skips any name taken by a file or a folder. For example,
        // "Widget.cpp" with Widget1.cpp already present gives "Widget2.cpp". When all 99 are
        // taken, it throws.
        for (int i = 1; i < 100; i++)
        {
            var fn = $"{nameWithoutExtension}{i}{extension}";
            if (!File.Exists(Path.Combine(dir, fn)) && !Directory.Exists(Path.Combine(dir, fn)))
                return fn;
        }
        throw new Exception($"Failed to generate a unique item name for {nameWithoutExtension}{extension}");
    }
}
