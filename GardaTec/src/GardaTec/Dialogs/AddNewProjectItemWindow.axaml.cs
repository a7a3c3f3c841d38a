/*
 * Shows a modal dialog where the user picks a project item, a target folder and a name, and
 * returns those as a RunResult. Run builds a ControllerImpl from the items, default location and
 * callbacks, and can preselect an item through the optional second callbacks interface. It then
 * shows the window through the window provider and checks _OKPressed once the dialog closes.
 * Changing the selection or location recomputes ItemName through Callbacks.GetUniqueItemName and
 * raises PropertyChanged for listeners. Dismissing the dialog without confirming throws
 * OperationCanceledException instead of returning a result.
 */
using Dravidor.GUI.Portable.Controls.RuleBased;
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using DravidorDevTools.Tools;
using System.ComponentModel;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace GardaTec.Dialogs
{
	public partial class AddNewProjectItemWindow : Window
	{
		/// <summary>
		/// Set only by the OK button and by double-clicking a list item; Run reads it after the
		/// dialog closes to tell confirmation from cancellation.
		/// </summary>
		bool _OKPressed;
		public ControllerImpl Controller{get;}
		public AddNewProjectItemWindow(ControllerImpl controller)
		{
			Controller = controller;
			InitializeComponent();
		}

		private void BtnBrowse_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
            Controller.Browse();
		}

		private void Button_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			_OKPressed = true;
			Close();
		}

		private void Button_Click_1(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			Close();
		}

		public static RunResult Run(IComplexPecificWindowProvider windowProvider, Item[] items, string defaultLocation, INewProjectWindowItemCallbacks callbacks, string title = null)
		{
			// The initializer sets ItemLocation before Callbacks, which works only because no item
			// is selected yet, so the setter assigns "" without touching Callbacks.
			var controller = new ControllerImpl() { Items = items, ItemLocation = defaultLocation, Callbacks = callbacks };
			if (title != null)
				controller.WindowTitle = title;
			// Preselection comes after Callbacks is assigned because the SelectedItem setter calls
			// GetUniqueItemName.
			if (callbacks is INewProjectWindowItemCallbacks2 callbacks2)
			{
				var sel = callbacks2.GetInitialSelection(items);
				controller.SelectedItem = sel;
			}
            var dlg = new AddNewProjectItemWindow(controller);
            windowProvider.CenterAndRunAppModal(dlg, dlg.mainGrid, 0);
            windowProvider.ShowDialog2(dlg);
			// Closing through the second button or the window frame leaves the flag false.
			if (!dlg._OKPressed)
				throw new OperationCanceledException();
			return controller.ExportResult();
		}

		private void ListBox_MouseDoubleClick(object sender, Avalonia.Input.TappedEventArgs e)
		{
			// Confirms only when an Item is actually selected, so a tap that selects nothing does
			// not close the dialog.
			if ((sender as Avalonia.Controls.ListBox)?.SelectedItem is Item)
			{
				_OKPressed = true;
				Close();
			}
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

        /// <summary>
        /// ToString returns Name, so anything showing the object as text shows its name.
        /// </summary>
        public class Item
		{
            public object Tag { get; set; }
			public ItemType Type { get; set; }
			public BuiltinItemType BuiltinType;
            public string Name { get; set; }
            public string FileNameBase { get; set; }
            public Avalonia.Media.IImage CustomIconSource { get; set; }
			public override string ToString() => Name;
        }

        public enum BuiltinItemType
		{
			None,
			CPPSource,
			CSource,
			CPPHeader,
		}
		public class ControllerImpl : INotifyPropertyChanged
		{
			private string _ItemLocation;
			public string WindowTitle { get; set; } = "Add New Project Item";
			public string WorkspaceNameLabel { get; set; } = "_Solution name:";
			public INewProjectWindowItemCallbacks Callbacks;
            public Item[] Items{ get; set; }
			public string ItemName { get; set; }
			private bool _ShowSolutionFields;
			public bool ShowSolutionFields { get => _ShowSolutionFields; set { _ShowSolutionFields = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowSolutionFields))); } }
			private Item _SelectedItem;
			public Item SelectedItem 
			{
				get => _SelectedItem;
				set
				{
					// Reassigning the same item returns early, so an edited ItemName is not
					// regenerated.
					if (value == _SelectedItem)
						return;
					_SelectedItem = value;
					// CanProceed depends on _SelectedItem, so its listeners are notified here.
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanProceed)));
                    if (value == null)
                        ItemName = "";
                    else
                        ItemName = Callbacks.GetUniqueItemName(ItemLocation, value.FileNameBase);
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ItemName)));
                }
			}

			public bool CanProceed => _SelectedItem != null;
            /// <summary>
            /// The setter regenerates ItemName but does not raise a change for ItemLocation itself;
            /// Browse raises it after assigning.
            /// </summary>
            public string ItemLocation
            {
				get => _ItemLocation;
				set
				{
					_ItemLocation = value;
                    if(_SelectedItem == null)
                        ItemName = "";
                    else
                        ItemName = Callbacks.GetUniqueItemName(ItemLocation, _SelectedItem.FileNameBase);
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ItemName)));
                }
            }
			public event PropertyChangedEventHandler PropertyChanged;

            public void Browse()
            {
                try
                {
                    // A null result means no folder was chosen; any exception from the callback is
                    // swallowed and the location stays unchanged.
                    var folder = Callbacks.BrowseForFolder(ItemLocation);
                    if (folder != null)
                    {
                        ItemLocation = folder;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ItemLocation)));
                    }

                }
                catch { }
            }

			public RunResult ExportResult()
			{
				// Throws when nothing is selected.
				if(_SelectedItem == null)
					throw new Exception("No item selected");
				// A null or blank name falls back to the trimmed FileNameBase; for example, a null
				// ItemName with FileNameBase "main " gives "main". A non-blank name is returned
				// untrimmed.
				string finalName = ItemName ?? "";
				if (finalName.Trim() == "")
				{
					if (_SelectedItem?.FileNameBase != null)
						finalName += _SelectedItem.FileNameBase.Trim();
                }
				return new RunResult() { Item = _SelectedItem, FinalName = finalName, Location = this.ItemLocation };
			}
		}
		public struct RunResult
		{
			public Item Item;
			public string Location;
			public string FinalName;
		}
		/// <summary>
		/// Supplies a unique name for a folder and a folder chooser whose null result Browse treats
		/// as no choice.
		/// </summary>
		public interface INewProjectWindowItemCallbacks
		{
			string GetUniqueItemName(string folder, string desiredName);
			string BrowseForFolder(string location);
		}
        /// <summary>
        /// Optional extension that Run detects with a type test to choose the initially selected
        /// item.
        /// </summary>
        public interface INewProjectWindowItemCallbacks2 : INewProjectWindowItemCallbacks
        {
			Item GetInitialSelection(Item[] items);
        }
    }
}
