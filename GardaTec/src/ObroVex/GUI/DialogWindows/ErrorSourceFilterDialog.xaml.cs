/*
 * Shows a dialog that narrows a set of errors and warnings to a smaller set: all of them, only
 * those in chosen files, or only those with chosen message texts. Run builds a ModelImpl from the
 * set and has the host show it, then asks the model for the result. ModelImpl groups the
 * references two ways, by path into FileCollection and by text into MessageCollection. Each
 * collection keeps a full array and a filtered, sorted view that it rebuilds whenever its filter
 * text or sort key changes. The item checkboxes and SelectionMode decide what GetFinalCollection
 * keeps. ShowWarnings is shared: MessageCollection reads it from its owner while filtering, and
 * setting it refilters the messages.
 */
using DravidorDevTools.Parsing.SemanticOutline;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using DravidorDevTools.Documents;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Dialogs;

namespace ObroVex.GUI.DialogWindows
{
	/// <summary>
	/// Interaction logic for ErrorSourceFilterDialog.xaml
	/// </summary>
	public partial class ErrorSourceFilterDialog : UserControl
	{
		readonly ErrorReporter2 _Service;

		private ErrorSourceFilterDialog(ErrorReporter2 host, ModelImpl model)
		{
			this.Model = model;
			_Service = host;
			InitializeComponent();
		}
		public ModelImpl Model { get; }
		/// <summary>
		/// Returns null when the host's ShowModel reports false. Otherwise it returns the model's
		/// final set, which may be the original object unchanged.
		/// </summary>
		public static ActionableErrorSet Run(ErrorReporter2 host, ActionableErrorSet collection, DravidorDevTools.Documents.DocumentPath primaryFile)
		{
			var model = new ModelImpl(collection, primaryFile);
			if (!host.ShowModel<bool>(model))
				return null;
			return model.GetFinalCollection();
		}

		void GridListBox_ToggleItemsChecked(object sender, CheckedItems<object> e)
		{
			// A null check state from the list is treated as unchecked for every file item.
			e.ApplyCheckToAll<ModelImpl.FileItem>(x => x.IsChecked, (x, v) => x.IsChecked = v ?? false);
		}

		private void GridListBox_HeaderClicked(object sender, ColumnEventArgs e)
		{
			// The column's binding path becomes the sort key. Paths that FileCollection does not
			// recognise leave the rows in grouping order.
			Model.Files.SortBy(e.BindingPath);
		}

		void GridListBox_ToggleMessagesChecked(object sender, CheckedItems<object> e)
		{
			e.ApplyCheckToAll<ModelImpl.MessageItem>(x => x.IsChecked, (x, v) => x.IsChecked = v ?? false);
		}

		private void GridListBox_MessagesHeaderClicked(object sender, ColumnEventArgs e)
		{
			Model.Messages.SortBy(e.BindingPath);
		}

		public partial class ModelImpl : Dravidor.Core.Tools.NotifyPropertyChangedImpl, IDialogModel<bool>
		{
			public enum ErrorSelectionMode
			{
				All,
				ByFile,
				ByMessage
			}

			readonly ActionableErrorSet _OriginalCollection;
			ErrorSelectionMode _SelectionMode;
			bool _ShowWarnings;

			public FileCollection Files { get; }
			public MessageCollection Messages { get; }
			/// <summary>
			/// Raises change notifications for the three bool views as well, so that every radio
			/// button bound to them refreshes when the mode changes.
			/// </summary>
			public ErrorSelectionMode SelectionMode{get=>_SelectionMode;set { _SelectionMode = value; OnPropertyChanged(nameof(SelectionMode));OnPropertyChanged(nameof(SelectAll));OnPropertyChanged(nameof(SelectByFile));OnPropertyChanged(nameof(SelectByMessage)); }}
			/// <summary>
			/// These setters ignore the assigned value and simply switch to their own mode. The
			/// getters then report which mode is active.
			/// </summary>
			public bool SelectAll{get=>SelectionMode==ErrorSelectionMode.All;set=>SelectionMode=ErrorSelectionMode.All;}
			public bool SelectByFile { get => SelectionMode == ErrorSelectionMode.ByFile; set => SelectionMode = ErrorSelectionMode.ByFile; }
			public bool SelectByMessage { get => SelectionMode == ErrorSelectionMode.ByMessage; set => SelectionMode = ErrorSelectionMode.ByMessage; }
			public ModelImpl(ActionableErrorSet collection, DravidorDevTools.Documents.DocumentPath primaryFile)
			{
				_OriginalCollection = collection;
				Files = new FileCollection(this, collection, primaryFile);
				Messages = new MessageCollection(this, collection);
			}
			public bool CompleteOrThrow(DialogCloseArgs args)
			{
				// Only OK confirms. Any other button or close counts as cancel.
				switch (args.Button)
				{
					case Dravidor.GUI.Portable.Controls.Basic.CommonBarButton.OK:
						return true;
					default:
						return false;
				}
			}
			public UserControl ConfigureWindowAndCreateControl(ErrorReporter2 host, Dravidor.GUI.Portable.Dialogs.ModalContentWindow window, Dravidor.GUI.Portable.Controls.Basic.BottomButtonBar buttonBar)
			{
				return new ErrorSourceFilterDialog(host, this);
			}
			public partial class FileItem: Dravidor.Core.Tools.NotifyPropertyChangedImpl
			{
				public bool IsChecked {get=>_IsChecked;set{_IsChecked=value;OnPropertyChanged(nameof(IsChecked));}}
				public DocumentPath FullPath { get; }
				public string FileName => FullPath.FileName;
				/// <summary>
				/// The directory part of the full path. It is used as a column and as a sort key,
				/// but it is not searched by the filter.
				/// </summary>
				public string Location => FileNameHelper.GetDirectoryName(FullPath.FullPath);
				public int ErrorCount { get; }
				public int WarningCount { get; }
				bool _IsChecked;
				readonly ModelImpl _ModelImpl;
				public FileItem(ModelImpl impl, IGrouping<DocumentPath, ActionableReference> group)
				{
					_ModelImpl = impl;
					FullPath = group.Key;
					// Only Error and Warning kinds are counted, so a reference of any other kind
					// adds to neither number.
					ErrorCount = group.Count(e => e.Kind == ActionableReferenceKind.Error);
					WarningCount = group.Count(e => e.Kind == ActionableReferenceKind.Warning);
				}
			}
			public class MessageItem: Dravidor.Core.Tools.NotifyPropertyChangedImpl
			{
				public bool IsChecked {get=>_IsChecked;set{_IsChecked=value;OnPropertyChanged(nameof(IsChecked));}}
				bool _IsChecked;
				public string Message { get; }
				public ActionableReference[] Errors { get; }
				public ActionableReferenceKind Type { get; }
				public int ErrorCount { get; }
				public MessageItem(IGrouping<string, ActionableReference> group)
				{
					Message = group.Key;
					Errors = group.ToArray();
					ErrorCount = Errors.Length;
					// GroupBy never yields an empty group, so Errors[0] exists. If one text occurs
					// with different kinds, the item takes the kind of the first reference.
					Type = Errors[0].Kind;
				}
			}
			public partial class FileCollection : Dravidor.Core.Tools.NotifyPropertyChangedImpl
			{
				public readonly FileItem[] AllFiles;
				FileItem[] _FilteredFiles;
				string _Filter, _SortKey;

				public FileItem[] FilteredFiles
				{
					get => _FilteredFiles;
					private set
					{
						_FilteredFiles = value;
						OnPropertyChanged(nameof(FilteredFiles));
					}
				}
				public string Filter
				{
					get => _Filter;
					set
					{
						_Filter = value;
						OnPropertyChanged(nameof(Filter));
						ApplyFilter();
					}
				}
				public void SortBy(string key)
				{
					_SortKey = key;
					ApplyFilter();
				}
				private void ApplyFilter()
				{
					// A null or empty filter shows every file. Otherwise the filter is a
					// case-insensitive substring match on the file name only.
					var filtered = string.IsNullOrEmpty(_Filter) ? AllFiles : AllFiles.ArrayWhere(f => f.FileName.IndexOf(_Filter, StringComparison.OrdinalIgnoreCase) != -1);

					// ReSharper disable once SwitchStatementMissingSomeEnumCasesNoDefault
					if (!string.IsNullOrEmpty(_SortKey))
						// ReSharper disable once SwitchStatementMissingSomeCases
						switch (_SortKey)
						{
							case nameof(FileItem.FileName):
								filtered = filtered.OrderBy(f => f.FileName, StringComparer.OrdinalIgnoreCase).ToArray();
								break;
							case nameof(FileItem.Location):
								filtered = filtered.OrderBy(f => f.Location, StringComparer.OrdinalIgnoreCase).ToArray();
								break;
							case nameof(FileItem.ErrorCount):
								// Files are sorted by descending error count only. For example, a
								// file with 3 errors comes before one with 1 error, whatever their
								// warning counts.
								filtered = filtered.OrderByDescending(f => f.ErrorCount).ToArray();
								break;
						}

					FilteredFiles = filtered;
				}
				public FileCollection(ModelImpl owner, ActionableErrorSet collection, DravidorDevTools.Documents.DocumentPath primaryFile)
				{
					ModelImpl modelImpl = owner;
					// References are grouped by path, and groups whose path is not valid are
					// dropped, so their errors can never be picked by file. The file equal to a
					// valid primaryFile starts checked.
					AllFiles = collection.GetReferences().GroupBy(e => e.Path).Where(e => e.Key.IsValid).ArraySelect(
						i =>
						{
							var file = new FileItem(modelImpl, i);
							if (primaryFile.IsValid && file.FullPath == primaryFile)
								file.IsChecked = true;
							return file;
						});
					// The starting order is by descending error count, and ApplyFilter must run
					// here to fill FilteredFiles before anything binds to it.
					_SortKey = nameof(FileItem.ErrorCount);
					ApplyFilter();
				}
			}
			public partial class MessageCollection : Dravidor.Core.Tools.NotifyPropertyChangedImpl
			{
				public readonly MessageItem[] AllMessages;
				readonly ModelImpl _Owner;
				MessageItem[] _FilteredMessages;
				string _Filter, _SortKey;

				public MessageItem[] FilteredMessages
				{
					get => _FilteredMessages;
					private set
					{
						_FilteredMessages = value;
						OnPropertyChanged(nameof(FilteredMessages));
					}
				}
				public string Filter
				{
					get => _Filter;
					set
					{
						_Filter = value;
						OnPropertyChanged(nameof(Filter));
						ApplyFilter();
					}
				}
				public void SortBy(string key)
				{
					_SortKey = key;
					ApplyFilter();
				}
				public void ApplyFilter()
				{
					var filtered = string.IsNullOrEmpty(_Filter) ? AllMessages : AllMessages.ArrayWhere(m => m.Message.IndexOf(_Filter, StringComparison.OrdinalIgnoreCase) != -1);
					// Unless the owner's ShowWarnings is true, message items whose kind is Warning
					// are hidden. This reads _Owner, so it depends on the owner passed in.
					if (!_Owner.ShowWarnings)
						filtered = filtered.ArrayWhere(m => m.Type != ActionableReferenceKind.Warning);

					// ReSharper disable once SwitchStatementMissingSomeEnumCasesNoDefault
					if (!string.IsNullOrEmpty(_SortKey))
						// ReSharper disable once SwitchStatementMissingSomeCases
						switch (_SortKey)
						{
							case nameof(MessageItem.Message):
								filtered = filtered.OrderBy(m => m.Message, StringComparer.OrdinalIgnoreCase).ToArray();
								break;
							case nameof(MessageItem.ErrorCount):
								filtered = filtered.OrderByDescending(m => m.ErrorCount).ToArray();
								break;
						}

					FilteredMessages = filtered;
				}

				public MessageCollection(ModelImpl owner, ActionableErrorSet collection)
				{
					_Owner = owner;
					// Messages are grouped by exact text with the default string comparison, so
					// texts that differ only in case become separate items.
					AllMessages = collection.GetReferences().GroupBy(e => e.Text).ArraySelect(i => new MessageItem(i));
					_SortKey = nameof(MessageItem.ErrorCount);
					ApplyFilter();
				}

			}
			public ActionableErrorSet GetFinalCollection()
			{
				// The mode field starts as All, the enum's first value, so without any user choice
				// the original set comes back unchanged.
				switch (_SelectionMode)
				{
					case ErrorSelectionMode.All:
						return _OriginalCollection;
					case ErrorSelectionMode.ByFile:
						// This reads AllFiles rather than FilteredFiles, so a checked file that
						// the filter text currently hides still contributes its references.
						var checkedPaths = new HashSet<DravidorDevTools.Documents.DocumentPath>(Files.AllFiles.Where(f => f.IsChecked).Select(f => f.FullPath));
						var filtered = _OriginalCollection.GetReferences().ArrayWhere(e => checkedPaths.Contains(e.Path));
						// The result gets a new description made from the original one with "
						// (filtered)" appended.
						return new FilteredErrorReport(_OriginalCollection.GetDescription() + " (filtered)", filtered);
					case ErrorSelectionMode.ByMessage:
						// A checked warning message is left out while ShowWarnings is false, which
						// matches what the list shows. For example, a checked hidden warning
						// "unused variable" contributes nothing.
						var checkedMessages = new HashSet<string>(Messages.AllMessages.Where(m => m.IsChecked && (ShowWarnings || m.Type != ActionableReferenceKind.Warning)).Select(m => m.Message));
						var filtered2 = _OriginalCollection.GetReferences().ArrayWhere(e => checkedMessages.Contains(e.Text));
						return new FilteredErrorReport(_OriginalCollection.GetDescription() + " (filtered)", filtered2);
					default:
						throw new NotSupportedException();
				}
			}
			/// <summary>
			/// Refilters the messages only, because file items are not filtered by kind. Messages
			/// must already exist when this runs, which the constructor ensures.
			/// </summary>
			public bool ShowWarnings { get => _ShowWarnings; set { _ShowWarnings = value; OnPropertyChanged(nameof(ShowWarnings)); Messages.ApplyFilter(); } }
		}
	}
}
