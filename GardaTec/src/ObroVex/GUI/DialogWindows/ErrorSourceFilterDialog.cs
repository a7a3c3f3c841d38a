/*
 * Lets the user narrow a collection of actionable references (errors and warnings) before it is
 * used: keep all of them, keep those in checked files, or keep those whose text matches checked
 * messages. Run builds a ModelImpl, shows it through the service's modal dialog and, on
 * confirmation, asks the model for the resulting collection. The model owns two list models, one
 * grouped by file path and one grouped by message text. Each keeps a fixed full array and a
 * filtered, sorted array that is rebuilt whenever its filter text or sort key changes, and for
 * messages also when ShowWarnings changes. The control's event handlers turn column header clicks
 * into SortBy calls and check toggles into the items' IsChecked flags.
 */
using Avalonia.Controls;
using ObroVex.Embedded;
using ObroVex.GUI.Diagnostics;
using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.SemanticOutline;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Advanced;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.ResourceLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;

namespace ObroVex.GUI.DialogWindows
{
    public partial class ErrorSourceFilterDialog : UserControl
    {
        private readonly IAIWorkbenchCommandRunnerService _Service;
        public ModelImpl Model { get; }

        /// <summary>
        /// Private, so the control is only created through
        /// ModelImpl.ConfigureWindowAndCreateControl. Model is assigned before InitializeComponent,
        /// so it is already set while the component initializes.
        /// </summary>
        private ErrorSourceFilterDialog(IAIWorkbenchCommandRunnerService service, ModelImpl model)
        {
            Model = model;
            _Service = service;
            InitializeComponent();
        }

        /// <summary>
        /// Returns null when RunModalDialog reports false. Otherwise the result depends on the
        /// selection mode chosen in the dialog.
        /// </summary>
        public static IActionableReferenceCollection Run(IAIWorkbenchCommandRunnerService service, IActionableReferenceCollection collection, DocumentPath primaryFile)
        {
            ModelImpl model = new ModelImpl(collection, primaryFile);
            if(!service.RunModalDialog(model))
                return null;
            return model.GetFinalCollection();
        }

        public class ModelImpl : NotifyPropertyChangedImpl, IModalContentPresenter<bool>
        {
            private readonly IActionableReferenceCollection _OriginalCollection;
            /// <summary>
            /// Starts as All, the first enum member, so confirming without picking a mode returns
            /// the original collection unchanged.
            /// </summary>
            private ErrorSelectionMode _SelectionMode;
            private bool _ShowWarnings;
            public FileCollection Files { get; }

            public MessageCollection Messages { get; }


            public enum ErrorSelectionMode
            {
                All,
                ByFile,
                ByMessage
            }

            /// <summary>
            /// The three bool projections are derived from this field, so each change raises
            /// notifications for all of them and every bound option refreshes together.
            /// </summary>
            public ErrorSelectionMode SelectionMode
            {
                get => _SelectionMode;
                set
                {
                    _SelectionMode = value;
                    OnPropertyChanged(nameof(SelectionMode));
                    OnPropertyChanged(nameof(SelectAll));
                    OnPropertyChanged(nameof(SelectByFile));
                    OnPropertyChanged(nameof(SelectByMessage));
                }
            }

            /// <summary>
            /// The assigned value is not read: assigning either true or false switches the mode to
            /// All. The same holds for the two properties below.
            /// </summary>
            public bool SelectAll { get => SelectionMode == ErrorSelectionMode.All;
                set => SelectionMode = ErrorSelectionMode.All;
            }
            public bool SelectByFile { get => SelectionMode == ErrorSelectionMode.ByFile;
                set => SelectionMode = ErrorSelectionMode.ByFile;
            }
            public bool SelectByMessage { get => SelectionMode == ErrorSelectionMode.ByMessage;
                set => SelectionMode = ErrorSelectionMode.ByMessage;
            }

            /// <summary>
            /// Messages is built last. Its constructor filters through ShowWarnings, which is still
            /// false here, so warning-only messages start hidden.
            /// </summary>
            public ModelImpl(IActionableReferenceCollection collection, DocumentPath primaryFile)
            {
                _OriginalCollection = collection;
                Files = new (this, collection, primaryFile);
                Messages = new (this, collection);
            }

            /// <summary>
            /// Returns true only for the OK button. No validation is done before the dialog closes.
            /// </summary>
            public bool CompleteOrThrow(ModalCompletionArgs action)
            {
                if (action.Button != CommonBarButton.OK)
                    return false;
                return true;
            }

            public UserControl ConfigureWindowAndCreateControl(IAIWorkbenchCommandRunnerService service, ModalContentWindow window, Dravidor.GUI.Portable.Controls.Basic.BottomButtonBar barButtons)
            {
                return new ErrorSourceFilterDialog(service, this);
            }

            /// <summary>
            /// Only the message list depends on this flag, so only Messages is refiltered. It is
            /// also read again in GetFinalCollection.
            /// </summary>
            public bool ShowWarnings
            {
                get => _ShowWarnings;
                set
                {
                    _ShowWarnings = value;
                    OnPropertyChanged(nameof(ShowWarnings));
                    Messages.ApplyFilter();
                }
            }

            /// <summary>
            /// Works from AllFiles and AllMessages, not the filtered arrays. An item hidden by the
            /// text filter but still checked therefore still counts.
            /// </summary>
            public IActionableReferenceCollection GetFinalCollection()
            {
                switch (_SelectionMode)
                {
                    case ErrorSelectionMode.All:
                        return _OriginalCollection;
                    case ErrorSelectionMode.ByFile:
                        // References whose path was invalid never got a FileItem, so they cannot
                        // be checked and are dropped in this mode.
                        HashSet<DocumentPath> checkedPaths = new HashSet<DocumentPath>(Files.AllFiles.Where(a => a.IsChecked).Select(a => a.FullPath));
                        return new ActionableReferenceCollection(_OriginalCollection.DisplayName + " (filtered)", _OriginalCollection.GetActionableReferences().ArrayWhere(a => checkedPaths.Contains(a.Path)));
                    case ErrorSelectionMode.ByMessage:
                        // A checked warning message is ignored while ShowWarnings is off. For
                        // example, with "X" (error, checked) and "Y" (warning, checked) and
                        // warnings hidden, only references with text "X" are kept.
                        HashSet<string> checkedMessages = new HashSet<string>(Messages.AllMessages.Where(a => a.IsChecked && (ShowWarnings || a.Type != ActionableReferenceKind.Warning)).Select(a=>a.Message));
                        return new ActionableReferenceCollection(_OriginalCollection.DisplayName + " (filtered)", _OriginalCollection.GetActionableReferences().ArrayWhere(a => checkedMessages.Contains(a.Text)));
                    default:
                        throw new NotSupportedException();
                }
            }

            public class FileItem : NotifyPropertyChangedImpl
            {
                ErrorSourceFilterDialog.ModelImpl _ModelImpl;
                bool _IsChecked;
                public bool IsChecked
                {
                    get => _IsChecked;
                    set
                    {
                        _IsChecked = value;
                        OnPropertyChanged(nameof(IsChecked));
                    }
                }
                public DocumentPath FullPath { get; }
                public string FileName => FullPath.FileName;
                /// <summary>
                /// Built from the full path string by PathFormatter.FormatLocation. It is the value
                /// the Location sort compares.
                /// </summary>
                public string Location => PathFormatter.FormatLocation(FullPath.FullPath);
                public int ErrorCount { get; }
                public int WarningCount { get; }
                
                public FileItem(ErrorSourceFilterDialog.ModelImpl owner, IGrouping<DocumentPath, ActionableReference> grouping)
                {
                    _ModelImpl = owner;
                    FullPath = grouping.Key;
                    // Counts only Error and Warning kinds. References of any other kind are part
                    // of the group but counted in neither number.
                    ErrorCount = grouping.Count(e => e.Kind == ActionableReferenceKind.Error);
                    WarningCount = grouping.Count(i => i.Kind == ActionableReferenceKind.Warning);
                }
            }

            public class MessageItem : NotifyPropertyChangedImpl
            {
                bool _IsChecked;
                public bool IsChecked
                {
                    get => _IsChecked;
                    set
                    {
                        _IsChecked = value;
                        OnPropertyChanged(nameof(IsChecked));
                    }
                }
                
                public string Message { get; }
                public ActionableReference[] Errors { get; }
                public ActionableReferenceKind Type { get; }
                public int ErrorCount { get; }

                /// <summary>
                /// The grouping comes from GroupBy, so it has at least one element and Errors[0]
                /// exists. Type is taken from that first reference. If the same text occurs as both
                /// an error and a warning, the whole item takes the kind of whichever came first.
                /// ErrorCount counts every reference in the group, warnings included.
                /// </summary>
                public MessageItem(IGrouping<string, ActionableReference> grouping)
                {
                    Message = grouping.Key;
                    Errors = grouping.ToArray();
                    ErrorCount = Errors.Length;
                    Type = Errors[0].Kind;
                }
            }

            public class FileCollection : NotifyPropertyChangedImpl
            {
                /// <summary>
                /// Fixed after construction. FilteredFiles is the subset and order shown to the
                /// user.
                /// </summary>
                public readonly FileItem[] AllFiles;
                FileItem[] _FilteredFiles;
                public FileItem[] FilteredFiles
                {
                    get => _FilteredFiles;
                    private set
                    {
                        _FilteredFiles = value;
                        OnPropertyChanged(nameof(FilteredFiles));
                    }
                }

                string _Filter;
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

                string _SortKey;
                public void SortBy(string key)
                {
                    _SortKey = key;
                    ApplyFilter();
                }

                /// <summary>
                /// The filter is a case-insensitive substring match on FileName, so "main" matches
                /// both "Main.c" and "domain.h". A null or empty filter keeps every file. A sort
                /// key that matches none of the cases leaves the items in grouping order.
                /// </summary>
                void ApplyFilter()
                {
                    FileItem[] items = string.IsNullOrEmpty(_Filter) ? AllFiles : AllFiles.ArrayWhere(a=>a.FileName.IndexOf(_Filter, StringComparison.OrdinalIgnoreCase) != -1);
                    if(!string.IsNullOrEmpty(_SortKey))
                        switch (_SortKey)
                        {
                            case nameof(FileItem.FileName):
                                items = items.OrderBy(a => a.FileName, StringComparer.OrdinalIgnoreCase).ToArray();
                                break;
                            case nameof(FileItem.Location):
                                items = items.OrderBy(a => a.Location, StringComparer.OrdinalIgnoreCase).ToArray();
                                break;
                            case nameof(FileItem.ErrorCount):
                                // Descending, so files with the most errors come first.
                                // OrderByDescending is stable, so ties keep their previous order.
                                items = items.OrderByDescending(a => a.ErrorCount).ToArray();
                                break;
                        }
                    
                    FilteredFiles = items;
                }

                public FileCollection(ModelImpl modelImpl, IActionableReferenceCollection collection, DocumentPath primaryFile)
                {
                    // Groups references by path and drops groups whose path is not valid. Only the
                    // primary file, when it is valid and present, starts checked, so ByFile mode
                    // initially selects just that file.
                    AllFiles = collection.GetActionableReferences().GroupBy(e=>e.Path).Where(i=>i.Key.IsValid).ArraySelect(m =>
                    {
                        var fi = new FileItem(modelImpl, m);
                        if (primaryFile.IsValid && fi.FullPath == primaryFile)
                            fi.IsChecked = true;
                        return fi;
                    });
                    // Set directly rather than through SortBy, so ApplyFilter runs only once
                    // below.
                    _SortKey = nameof(FileItem.ErrorCount);
                    ApplyFilter();
                }
            }

            public class MessageCollection : NotifyPropertyChangedImpl
            {
                public readonly MessageItem[] AllMessages;
                MessageItem[] _FilteredMessages;
                public MessageItem[] FilteredMessages
                {
                    get => _FilteredMessages;
                    private set
                    {
                        _FilteredMessages = value;
                        OnPropertyChanged(nameof(FilteredMessages));
                    }
                }
                

                string _Filter;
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

                string _SortKey;
                public void SortBy(string key)
                {
                    _SortKey = key;
                    ApplyFilter();
                }

                /// <summary>
                /// Read by ApplyFilter to get ShowWarnings. ModelImpl.ShowWarnings calls
                /// ApplyFilter back when the flag changes.
                /// </summary>
                readonly ModelImpl _Owner;
                public void ApplyFilter()
                {
                    // Same case-insensitive substring match as the file list, here on the message
                    // text.
                    var items = string.IsNullOrEmpty(_Filter)
                        ? AllMessages
                        : AllMessages.ArrayWhere(a => a.Message.IndexOf(_Filter, StringComparison.OrdinalIgnoreCase) !=
                                                      -1);
                    // Hides items whose recorded Type is Warning. An item whose first reference is
                    // an error stays visible even if some of its references are warnings.
                    if (!_Owner.ShowWarnings)
                        items = items.ArrayWhere(a => a.Type != ActionableReferenceKind.Warning);
                    
                    if(!string.IsNullOrEmpty(_SortKey))
                        switch (_SortKey)
                        {
                            case nameof(MessageItem.Message):
                                items = items.OrderBy(a => a.Message, StringComparer.OrdinalIgnoreCase).ToArray();
                                break;
                            case nameof(MessageItem.ErrorCount):
                                items = items.OrderByDescending(a => a.ErrorCount).ToArray();
                                break;
                        }
                    
                    FilteredMessages = items;
                }

                public MessageCollection(ModelImpl modelImpl, IActionableReferenceCollection collection)
                {
                    _Owner = modelImpl;
                    // Groups by Text with no path check, so references with invalid paths appear
                    // here even though the file list leaves them out.
                    AllMessages = collection.GetActionableReferences().GroupBy(e => e.Text).ArraySelect(i=>new MessageItem(i));
                    // Default order is most frequent message first.
                    _SortKey = nameof(MessageItem.ErrorCount);
                    ApplyFilter();
                }
            }
        }

        void GridListBox_ToggleItemsChecked(object sender, ItemsCheckedEventArgs<object> e)
        {
            // A null check state from the event is treated as unchecked.
            e.Apply<ErrorSourceFilterDialog.ModelImpl.FileItem>(i => i.IsChecked, (i, m) => i.IsChecked = m ?? false);
        }

        void GridListBox_HeaderClicked(object sender, HeaderClickedEventArgs e)
        {
            // The clicked column name becomes the sort key. A name that matches none of the cases
            // in FileCollection.ApplyFilter leaves the list unsorted.
            Model.Files.SortBy(e.ColumnName);
        }
        
        void GridListBox_ToggleMessagesChecked(object sender, ItemsCheckedEventArgs<object> e)
        {
            e.Apply<ErrorSourceFilterDialog.ModelImpl.MessageItem>(i => i.IsChecked, (i, m) => i.IsChecked = m ?? false);
        }

        
        void GridListBox_MessagesHeaderClicked(object sender, HeaderClickedEventArgs e)
        {
            // Only Message and ErrorCount are sort keys in the message list. Any other column name
            // leaves its order unsorted.
            Model.Messages.SortBy(e.ColumnName);
        }
    }
}
