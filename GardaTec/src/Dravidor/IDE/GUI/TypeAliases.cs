// Types that the GUI files name under another name: the name on the left is the files' other name
// for the type on the right.
global using IVirtualPathElement = Dravidor.Core.VirtualPathElement;
global using IDialogModel2 = ICloseRequestSource;
global using DialogButton = IDialogButton;
global using DynamicFileListManager = Dravidor.IDE.Framework.Auxiliary.RecentWorkspaceList;
global using ProjectsRecentWorkspaceList = Dravidor.IDE.Framework.Auxiliary.RecentWorkspaceList;
global using BreakpointInvalidationReason = DravidorDevTools.Debugging.RefreshFlags;
global using TokenColorPalette = ITokenColors;
global using ICloseRequestable = IWindowCloseNotifier;
global using ScrollBarOverlay = IScrollMarkerSource;
global using LineStatusMarginBar = DiffStatusMargin;
global using HyperGridSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
global using ICodeAnnotationContent = IClickHandler;
global using SymbolLookupRequest = TestCase;
global using EditButtonClickArgs = SplitButtonActionEventArgs;
global using StatusReportType = Dravidor.Core.StatusReportType;
global using Workspace = WorkspaceStateTracker;
global using ISuggestionOutline = ICompletionList;
// A saved debug session read for its summary is the saved-session reader (SavedTraceFile); the writer of its
// user header (the "mutable area" that RecordedFileWriter.ReadMutableFileData reads back) is RecordedFileWriter.
global using RecordedSessionReader = DravidorDevTools.FileFormats.TraceFiles.SavedTraceFile;
global using RecordedFileWriter = Dravidor.IDE.Framework.Debugging.Recording.RecordedFileWriter;
