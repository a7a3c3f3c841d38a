/*
 * Displays a recorded debug session file as a docked document and starts replays from it.
 * ViewFactory claims files with the .dbgsession extension, PresenterFactory builds a ModelImpl for
 * each view, and ModelImpl reads the file's events, saved files and graph names once in its
 * constructor, then hosts the control that shows them. The control's handlers forward clicks and
 * double-clicks to ReplaySession or MarkFilePermanent and show any exception in a message box. A
 * replay started from a saved file stores that file's path, and the debugger's stop event later
 * opens that path as a new trace document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using DravidorDevTools.Documents;
using DravidorDevTools.FileFormats.TraceFiles;

namespace Dravidor.IDE.GUI.Documents.Special
{
	//Interaction logic for RecordedDebugSessionDocumentPresenter.xaml
	public partial class RecordedDebugSessionDocumentPresenter : UserControl, IComponentConnector
	{
		public RecordedDebugSessionDocumentPresenter.ModelImpl Model { get; }

		public RecordedDebugSessionDocumentPresenter(RecordedDebugSessionDocumentPresenter.ModelImpl model)
		{
			this.Model = model;
			// Model is assigned before InitializeComponent runs, so it is already set when the
			// markup is loaded.
			this.InitializeComponent();
		}

		private void Replay_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Passing null replays from the start, with no event selected and no file queued
				// to open afterwards.
				this.Model.ReplaySession(null);
			}
			catch (Exception ex)
			{
				ErrorReporter2.ShowInMessageBoxOrThrow(this, ex);
			}
		}

		private void EventList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// ReplaySession decides what to do from the item's type: an event is selected
				// after the replay starts, and a saved file has its path queued. Anything else,
				// including no selection or a sender that is not a HyperListBox, starts a plain
				// replay.
				this.Model.ReplaySession((sender as HyperListBox)?.SelectedItem);
			}
			catch (Exception ex)
			{
				ErrorReporter2.ShowInMessageBoxOrThrow(this, ex);
			}
		}

		private void FileList_DoubleClick(object sender, MouseButtonEventArgs e)
		{
			try
			{
				this.Model.ReplaySession((sender as HyperListBox)?.SelectedItem);
			}
			catch (Exception ex)
			{
				ErrorReporter2.ShowInMessageBoxOrThrow(this, ex);
			}
		}

		private void VariableList_DoubleClick(object sender, MouseButtonEventArgs e)
		{
			try
			{
				this.Model.ReplaySession((sender as HyperListBox)?.SelectedItem);
			}
			catch (Exception ex)
			{
				ErrorReporter2.ShowInMessageBoxOrThrow(this, ex);
			}
		}

		private void MarkPermanent_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				this.Model.MarkFilePermanent();
			}
			catch (Exception ex)
			{
				ErrorReporter2.ShowInMessageBoxOrThrow(this, ex);
			}
		}

		public partial class ModelImpl : DockableContent, DockableDocument, IDockableTab, IFullyLoadableDocument, IDockableDocumentView, IActivatable, IFocusAware, IDisposable
		{
			/// <summary>
			/// Raw mutable area read from the trace file. Bit 0 of its first byte is the flag that
			/// IsTemporaryFile and MarkFilePermanent read and set.
			/// </summary>
			byte[] _MutableAreaContents;

			RecordedDebugSessionDocumentPresenter _Control;
			MainWorkspace _IDE;
			/// <summary>The saved file to open once the replay started by ReplaySession stops.</summary>
			string _PendingPath;
			bool _IsTemporaryFile;
			IDocumentView _ViewHandle;

			public ModelImpl(RecordedDebugSessionDocumentPresenter.PresenterFactory factory, IDocumentView viewHandle, PlaceholderView<RecordedDebugSessionDocumentPresenter.ModelImpl> view, MainWorkspace ide) : base(null, Dravidor.DockingFramework.DockableObjectLocation.DocumentInMainWindow())
			{
				_ViewHandle = viewHandle;
				_IDE = ide;
				_Control = new RecordedDebugSessionDocumentPresenter(this);
				viewHandle.Attach(this);
				DocumentObject = view.Document;
				TabText = DocumentObject.FullPath.FileName;
				// This subscription is removed again in Dispose, so a closed document does not
				// react to later debugger stops.
				_IDE.debugger.StateChanged += new EventHandler<DebugLifecycleEventArgs>(Debugger_DebugLifecycleEvent);
				Title = DocumentObject.FullPath.NameWithoutExtension;
				// If opening or reading the file throws, construction still finishes. Properties
				// assigned before the failure keep their values, and the rest stay null.
				try
				{	
					using (RecordedSessionReader traceFile = new RecordedSessionReader(DocumentObject.FullPath.FullPath, null, new TracepointSchemaFactory()))
					{
						List<RecordedEventWrapper> list = new List<RecordedEventWrapper>();
						for (int i = 0; i < traceFile.GetEventCount(); i++)
						{	
							list.Add(new RecordedEventWrapper(i, traceFile.DescribeRecordedEvent(i)));
						}
						_MutableAreaContents = traceFile.GetMutableAreaContents();
						// A null or empty area counts as temporary. For example, a first byte of
						// 0x03 gives 0x03 & 1 = 1, so the file is not temporary, while 0x02 gives
						// 0, so it is temporary.
						IsTemporaryFile = ((_MutableAreaContents != null) ? (_MutableAreaContents.FirstOrDefault<byte>() & 1) : 0) == 0;
						RecordedEvents = list.ToArray();
						List<SavedFileWrapper> list2 = new List<SavedFileWrapper>();
						for (int j = 0; j < traceFile.GetDocumentCount(); j++)
						{	
							SavedFileRecord traceFileSummary = traceFile.GetStoredFileSummary(j);
							// Null summaries are skipped, but each wrapper keeps the reader's
							// index, so the indexes in SavedFiles can have gaps.
							if (traceFileSummary != null)
							{
								list2.Add(new SavedFileWrapper(j, traceFileSummary));
							}
						}
						SavedFiles = list2.ToArray();
						// Graph names are read in their own try block, so a failure here leaves
						// SavedGraphs null but keeps the events and files already loaded.
						try
						{	
							string[] storedGraphNames = traceFile.GetStoredGraphNames();
							SavedGraphs = ((storedGraphNames != null) ? storedGraphNames.ArraySelect<string,SavedGraphWrapper>((string p) => new SavedGraphWrapper(p)) : null);
						}
						catch
						{
						}
					}
				}
				catch
				{
				}
			}	

			public override object Control
			{
				get { return this._Control; }
			}

			public string Title { get; }

			public IProjectDocument DocumentObject { get; }

			public object DockableDocument
			{
				get {return this;}
			}

			public RecordedEventWrapper[] RecordedEvents { get; }

			public SavedFileWrapper[] SavedFiles { get; }

			public SavedGraphWrapper[] SavedGraphs
			{
				get;private set;
			}

			public override void OnDockAction(DockPosition action)
			{
				base.OnDockAction(action);
				// Reaching the Linking stage disposes this document, which unhooks the debugger
				// event and disposes the view handle.
				if (action.State == LoadStage.Linking)
				{
					this.Dispose();
				}
			}

			public override void Dispose()
			{
				base.Dispose();
				_IDE.debugger.StateChanged -= new EventHandler<DebugLifecycleEventArgs>(Debugger_DebugLifecycleEvent);
				_ViewHandle.Dispose();
			}

			public void EnsureDocumentIsFullyLoaded()
			{
			}

			internal void ReplaySession(object o = null)
			{
				// Only one debugging session may run at a time, so the replay is refused before
				// any pending path is changed.
				if(this._IDE.debugger.IsActive)
				{
					throw new Exception("Another debugging session is already active");
				}
					
				// Any path left over from an earlier replay is cleared, so only a saved file
				// chosen now can be opened at the next stop.
				this._PendingPath = null;
				SavedFileWrapper savedFileWrapper = o as SavedFileWrapper;
				if (savedFileWrapper != null)
				{
					this._PendingPath = savedFileWrapper.Record.SourcePath.FullPath;
				}

				// The replay is started from the trace file itself. A chosen event is selected
				// only after StartDebuggingPath, once the session controller exists for this
				// replay.
				this._IDE.debugger.StartDebuggingPath(this.DocumentObject.FullPath.FullPath);
				RecordedEventWrapper recordedEventWrapper2 = o as RecordedEventWrapper;
				if (recordedEventWrapper2 != null)
				{
					this._IDE.debugger.SessionController.SelectEvent(recordedEventWrapper2.Index);
				}
			}

			private void Debugger_DebugLifecycleEvent(object sender, DebugLifecycleEventArgs e)
			{
				bool flag = e is DebugLifecycleEventArgs.DebugStoppedEvent;
				if (flag)
				{
					// Exchange reads the path and clears it in one step, so a second stop event
					// finds null and the file is opened only once per replay.
					string path = Interlocked.Exchange(ref this._PendingPath, null);
					if (path != null)
					{
						DocumentPath filePath = new DocumentPath(path, "tracefile", null);
						_IDE.Documents?.CreateDocument(new DocumentChangedEventArgs2(filePath, DocumentKind.TraceFile, null));
					}
				}
			}

			/// <summary>
			/// Sets the permanent bit in memory (a null or empty area gets a first byte for it) and
			/// writes the mutable area back. It then drops the provider's file cache so later reads
			/// see the new flag. Once written, setting IsTemporaryFile to false disables the button
			/// through its binding.
			/// </summary>
			internal void MarkFilePermanent()
			{
				if (this._MutableAreaContents.IsNullOrEmpty())
					this._MutableAreaContents = new byte[1];
				// For example, a first byte of 0x02 becomes 0x03, and every other byte is written
				// back unchanged.
				this._MutableAreaContents[0] |= 1;
				RecordedFileWriter.UpdateMutableFileData(DocumentObject.FullPath.FullPath, this._MutableAreaContents);
				this.IsTemporaryFile = false;
				this._IDE.debugger.SessionController.RefreshSavedSessions();
			}

			public bool IsTemporaryFile
			{
				get
				{
					return this._IsTemporaryFile;
				}
				set
				{
					// PropertyChanged is raised on every set, even when the value is the same.
					this._IsTemporaryFile = value;
					this.OnPropertyChanged("IsTemporaryFile");
				}
			}

			public class RecordedEventWrapper
			{
				public int Index { get; }

				public TraceEventInfo Summary { get; }

				public RecordedEventWrapper(int index, TraceEventInfo summary)
				{
					this.Index = index;
					this.Summary = summary;
				}

				/// <summary>
				/// Icon and ToString both read the reader's event description, so the list shows
				/// its text and icon unchanged.
				/// </summary>
				public TraceEventIcon Icon => Summary.Icon;

				public override string ToString()
				{
					return this.Summary.Text;
				}
			}

			public class SavedFileWrapper
			{
				public int Index { get; }

				public SavedFileRecord Record { get; }

				public SavedFileWrapper(int index, SavedFileRecord record)
				{
					this.Index = index;
					this.Record = record;
				}

				public override string ToString()
				{
					DocumentPath sourcePath = this.Record.SourcePath;
					return sourcePath.FileName;
				}
			}

			public class SavedGraphWrapper
			{
				public SavedGraphWrapper(string n)
				{
					this.Name = n;
				}

				public string Name { get; }

				public override string ToString()
				{
					return this.Name;
				}
			}
		}	

		public partial class PresenterFactory : IPresenterFactory<PlaceholderView<RecordedDebugSessionDocumentPresenter.ModelImpl>>
		{
			public readonly MainController IDE;

			public PresenterFactory(MainController ide)
			{
				this.IDE = ide;
			}

			public IDockableDocumentView CreatePresenter(IDocumentView viewHandle, PlaceholderView<RecordedDebugSessionDocumentPresenter.ModelImpl> view)
			{
				// The workspace handed to ModelImpl is the controller's core, and the factory
				// itself is passed along as the first argument.
				return new RecordedDebugSessionDocumentPresenter.ModelImpl(this, viewHandle, view, this.IDE.core);
			}
		}

		public class ViewFactory : IViewFactory
		{
			public Type ViewType
			{
				get { return typeof(PlaceholderView<RecordedDebugSessionDocumentPresenter.ModelImpl>); }
			}

			public IDocumentView CreateView(ISourceView source, bool activate)
			{
				return new PlaceholderView<RecordedDebugSessionDocumentPresenter.ModelImpl>(source).CreateWindow(activate);
			}

			public int ProbeDocument(ISourceView source)
			{
				// A null source is probed through a default DocumentPath, so its Extension is
				// compared like any other path.
				DocumentPath fullPath;
				if (source == null)
				{
					DocumentPath documentPath = default(DocumentPath);
					fullPath = documentPath;
				}
				else
				{
					fullPath = source.FullPath;
				}
				DocumentPath documentPath2 = fullPath;
				bool flag = documentPath2.Extension == ".dbgsession";
				int result;
				if (flag)
				{
					result = 1000;
				}
				else
				{
					// Any other extension gets int.MinValue, the lowest score an int can hold,
					// while .dbgsession files get 1000.
					result = -2147483648;
				}
				return result;
			}
		}

	}
}
