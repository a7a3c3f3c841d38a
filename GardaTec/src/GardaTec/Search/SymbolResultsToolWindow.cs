/*
 * Shows symbol search results in a list that fills in while the search runs. ModelImpl owns the
 * control, the Results collection the list is bound to, and a 200 ms timer. PresentOperation
 * resets all per-search state, reads once, and starts the timer only while the session is still
 * loading. Each tick calls ReadNewResults, which pulls new items, re-sorts every row, updates the
 * status line and may open the first result once loading ends. Double clicks and that automatic
 * open both go through GoTo, and Dispose stops polling and cancels the session.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using Dravidor.Core.Tools;
using DravidorDevTools.Editor.Coordinates;

namespace GardaTec.Search
{
	/// <summary>
	/// The results of a symbol search (Find Symbol): one row per place the symbol was found, in the
	/// order the "Find Symbol" preferences choose; a double click opens a row, and with
	/// GoToBestResult the first result is opened as soon as it comes.
	/// </summary>
	public class SymbolResultsToolWindow : UserControl
	{
		readonly ListBox _List;
		readonly TextBlock _Status;

		SymbolResultsToolWindow(ModelImpl model)
		{
			Model = model;
			_Status = new TextBlock { Margin = new Avalonia.Thickness(4, 2) };
			_List = new ListBox { ItemsSource = model.Results };
			// SelectedItem is cast with as, so a tap with nothing selected passes null, which GoTo
			// ignores; exceptions from opening are reported rather than left to escape the event
			// handler.
			_List.DoubleTapped += (sender, e) =>
			{
				try
				{
					Model.GoTo(_List.SelectedItem as ResultRow);
				}
				catch (Exception ex)
				{
					AppHost.ReportException(this, ex);
				}
			};
			var panel = new DockPanel();
			// The status line is docked on top; the list, added last, takes the remaining space.
			DockPanel.SetDock(_Status, Avalonia.Controls.Dock.Top);
			panel.Children.Add(_Status);
			panel.Children.Add(_List);
			Content = panel;
		}

		public ModelImpl Model { get; }

		/// <summary>One place a symbol was found.</summary>
		public class ResultRow
		{
			public ResultRow(CodeLocationInfo location)
			{
				Location = location;
			}

			public CodeLocationInfo Location { get; }

			public override string ToString() => $"{Location.Node.GetShortName() ?? Location.Node.ToString()}  {Location.Stamp?.Path.FileName}:{Location.Coordinates.Line + 1}";
		}

		public class ModelImpl : NotifyPropertyChangedImpl, IToolWindow2, IDisposable
		{
			readonly IWorkspaceContext _IDE;
			readonly SymbolIndexService _Index;
			readonly PreferenceStore<SymbolResultsToolWindowPreferences> _Preferences;
			readonly SymbolResultsToolWindow _Control;
			readonly DispatcherTimer _PollTimer;
			SearchSession _Session;
			/// <summary>
			/// Cursor passed by ref to GetItemsSince, so each read returns only the items added
			/// since the previous read.
			/// </summary>
			int _Position;
			/// <summary>
			/// Limits the automatic open to once per session; PresentOperation clears it.
			/// </summary>
			bool _WentToBestResult;

			public ModelImpl(IWorkspaceContext ide, DocumentHost scope, SymbolIndexService index)
			{
				_IDE = ide;
				_Index = index;
				SystematicNode = scope;
				_Preferences = ide.Cache.PreferencesFile.GetPreferences<SymbolResultsToolWindowPreferences>();
				_Control = new SymbolResultsToolWindow(this);
				_PollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
				_PollTimer.Tick += (sender, e) => ReadNewResults();
			}

			public ObservableCollection<ResultRow> Results { get; } = new ObservableCollection<ResultRow>();

			public string Name { get; private set; } = "Symbol search results";
			public object Icon => PortableToolWindowType.SymbolResults;
			public object Control => _Control;
			public SystematicScope SystematicNode { get; }

			public event EventHandler TitleChanged;
			public event EventHandler RequestActivation;
			public event EventHandler RequestClose;

			/// <summary>Shows the results of the search, reading them as they come until it completes.</summary>
			public void PresentOperation(ISearchSession session, bool activate)
			{
				// The timer is stopped and the cursor, flag and rows are reset first, so a pending
				// tick cannot mix the previous session's items into this one.
				_PollTimer.Stop();
				_Session = session as SearchSession;
				_Position = 0;
				_WentToBestResult = false;
				Results.Clear();
				Name = "Symbol search: " + _Session?.DisplayName;
				TitleChanged?.Invoke(this, EventArgs.Empty);
				if (activate)
					RequestActivation?.Invoke(this, EventArgs.Empty);
				ReadNewResults();
				// A session that is already complete is read once here and never polled.
				if (_Session != null && _Session.IsLoading)
					_PollTimer.Start();
			}

			void ReadNewResults()
			{
				var session = _Session;
				if (session == null)
					return;
				var items = session.GetItemsSince(ref _Position);
				if (items != null)
				{
					// Only IExtendedProvider items become rows; they are joined with the existing
					// rows and the whole list is sorted again, so Results is rebuilt on every
					// read.
					var rows = items.OfType<IExtendedProvider>().Select(i => new ResultRow(i.Items)).Concat(Results).ToList();
					Results.Clear();
					foreach (var row in Sort(rows))
						Results.Add(row);
				}
				if (!session.IsLoading)
					_PollTimer.Stop();
				// Status text falls back from the session's progress, to the index status, to a
				// pluralized count such as one for 3 results.
				_Control._Status.Text = (session.Progress ?? _Index.CurrentSymbols?.Status)?.Text ?? Pluralizer.Pluralize(Results.Count, "result", Pluralizer.CountFormat.Default);
				// Waiting until loading ends means Results[0] is the first row under the final
				// sort order.
				if (_Preferences.Value.GoToBestResult && !_WentToBestResult && !session.IsLoading && Results.Count > 0)
				{
					_WentToBestResult = true;
					GoTo(Results[0]);
				}
			}

			System.Collections.Generic.IEnumerable<ResultRow> Sort(System.Collections.Generic.List<ResultRow> rows)
			{
				// The default case keeps the new rows ahead of the older ones. Timestamp puts the
				// newest file first; Location orders by path, then by line.
				switch (_Preferences.Value.SortMode)
				{
					case ResultSortMode.SymbolName:
						return rows.OrderBy(r => r.Location.Node.ToString(), StringComparer.OrdinalIgnoreCase);
					case ResultSortMode.SymbolType:
						return rows.OrderBy(r => r.Location.Kind?.ToString());
					case ResultSortMode.Timestamp:
						return rows.OrderByDescending(r => r.Location.Stamp?.LastWriteTime);
					case ResultSortMode.Location:
						return rows.OrderBy(r => r.Location.Stamp?.Path.FullPath, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Location.Coordinates.Line);
					default:
						return rows;
				}
			}

			/// <summary>Opens the row's document at the place the symbol was found.</summary>
			public void GoTo(ResultRow row)
			{
				// A null row or a row with no Stamp has no document to open, so nothing happens.
				if (row?.Location.Stamp == null)
					return;
				_IDE.Open(row.Location.Stamp.Path, row.Location.Coordinates.Line, row.Location.Coordinates.CharOffset, null, true);
			}

			public void OnFocusStateChanged(FocusState state)
			{
			}

			public void Dispose()
			{
				_PollTimer.Stop();
				_Session?.Cancel();
			}
		}
	}
}
