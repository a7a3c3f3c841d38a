/*
 * Lets the user pick a past AI conversation session and returns that session's full prompt, or
 * null. Run builds a ModelImpl, which loads every session from the history manager on a background
 * task and, once the completer runs, wraps each summary in a SessionNode. ApplyFilter then
 * publishes the filtered and sorted array for binding. Clicking a column header calls SortBy, and
 * editing the filter text calls ApplyFilter again. ConfigureWindowAndCreateControl supplies the
 * view bound to this model, and CompleteOrThrow turns the button that closed the dialog into the
 * result.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Dravidor.Core.Components;
using Dravidor.Core.Tasks;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Advanced;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;

namespace ObroVex.GUI.DialogWindows;

internal partial class PromptLookupDialog : UserControl
{
	private readonly VsIntegratedMenuService _Service;

	private PromptLookupDialog( VsIntegratedMenuService service, ModelImpl model )
	{
		Model = model;
		_Service = service;

		InitializeComponent();
	}

	public ModelImpl Model { get; }

	public static string Run( VsIntegratedMenuService service, AIConversationHistoryManager historyManager, CodeExplorerSettingsBase settingsBase )
	{
		var model = new ModelImpl( service, historyManager, settingsBase );
		return service.ShowModalDialog( model );
	}

	private void GridListBox_HeaderClicked( object sender, ColumnClickEventArgs e )
	{
		// The column's binding path is the sort key, so it matches ApplyFilter's cases only for
		// the four columns named there; any other path leaves the order unchanged.
		Model.SortBy( e.Column.BindingPath );
	}

	private void GridListBox_MouseDoubleClick( object sender, TappedEventArgs e )
	{
	}

	public class ModelImpl : NotifyPropertyChangedImpl, IModalContentModel<string>, IWindowCreationListener
	{
		private IRunningTask _LoadingTask;

		public ModelImpl( VsIntegratedMenuService service, AIConversationHistoryManager historyManager, CodeExplorerSettingsBase settingsBase )
		{
			var historyManager1 = historyManager;
			// Passing int.MaxValue asks for sessions without a count limit; the completer stores
			// an exception in LoadingStatus and still rebuilds the lists.
			_LoadingTask = service.PlatformProvider.RunBackgroundTaskWithInvokedCompleter( _ => historyManager1.GetSessions( int.MaxValue ), ( _, result, ex ) =>
			{
				if ( ex != null )
					LoadingStatus = new ContentLoadingStatus( ex );

				// A null result leaves _AllSessionNodes null, so with an empty filter
				// FilteredSessionNodes also becomes null.
				_AllSessionNodes = result?.ArraySelect( e => new SessionNode( this, e ) );
				ApplyFilter();
			}
			);
			LoadingStatus = new ContentLoadingStatus( "Loading...", -1 );
		}

		private SessionNode _SelectedSession;

		public SessionNode SelectedSession
		{
			get => _SelectedSession;
			set
			{
				_SelectedSession = value;
				OnPropertyChanged( nameof( SelectedSession ) );
			}
		}

		private SessionNode[] _FilteredSessionNodes;
		public SessionNode[] FilteredSessionNodes
		{
			get => _FilteredSessionNodes;
			private set
			{
				_FilteredSessionNodes = value;
				OnPropertyChanged( nameof( FilteredSessionNodes ) );
			}
		}

		private string _SortKey;
		private bool _InvertSortOrder;
		private SessionNode[] _AllSessionNodes;

		public void SortBy( string key )
		{
			// Clicking the same column again flips the direction, and a new column starts
			// ascending; clicking StepCount twice sorts ascending, then descending.
			if ( key == _SortKey )
				_InvertSortOrder = !_InvertSortOrder;
			else
			{
				_SortKey = key;
				_InvertSortOrder = false;
			}

			ApplyFilter();
		}

		private void ApplyFilter()
		{
			// An empty filter uses the full array as is, and any other filter keeps only the nodes
			// whose full prompt contains it.
			var sessions = string.IsNullOrEmpty( _Filter ) ? _AllSessionNodes : _AllSessionNodes.ArrayWhere( a => a.MatchesFilter( _Filter ) );

			if ( sessions != null && !string.IsNullOrEmpty( _SortKey ) )
			{
				bool invert = _InvertSortOrder;
				switch ( _SortKey )
				{
					case nameof( SessionNode.PromptStart ):
						// Prompt text is compared ordinally and ignores case.
						sessions = invert ? sessions.OrderByDescending( a => a.PromptStart, StringComparer.OrdinalIgnoreCase ).ToArray() : sessions.OrderBy( a => a.PromptStart, StringComparer.OrdinalIgnoreCase ).ToArray();
						break;

					case nameof( SessionNode.StepCount ):
						sessions = invert ? sessions.OrderByDescending( a => a.StepCount ).ToArray() : sessions.OrderBy( a => a.StepCount ).ToArray();
						break;

					case nameof( SessionNode.ErrorCount ):
						sessions = invert ? sessions.OrderByDescending( a => a.ErrorCount ).ToArray() : sessions.OrderBy( a => a.ErrorCount ).ToArray();
						break;

					case nameof( SessionNode.TotalTokens ):
						// This column sorts on the raw integer because the displayed text carries
						// K/M/G suffixes, and ordering those strings would put "10K" before "2K".
						sessions = invert ? sessions.OrderByDescending( a => a.TotalTokensValue ).ToArray() : sessions.OrderBy( a => a.TotalTokensValue ).ToArray();
						break;
				}
			}

			FilteredSessionNodes = sessions;
		}

		private ContentLoadingStatus _LoadingStatus;

		public ContentLoadingStatus LoadingStatus
		{
			get => _LoadingStatus;
			private set
			{
				_LoadingStatus = value;
				OnPropertyChanged( nameof( LoadingStatus ) );
			}
		}

		private string _Filter;

		public string Filter
		{
			get => _Filter;
			set
			{
				_Filter = value;
				OnPropertyChanged( nameof( Filter ) );
				// Each change to the text filters and sorts again from the full list, so the
				// current sort key and direction stay in effect.
				ApplyFilter();
			}
		}

		public string CompleteOrThrow( BottomBarClickEventArgs errors )
		{
			// Any button other than OK ends the dialog with null.
			if ( errors.ClickedButton != CommonBarButton.OK )
				return null;

			return SelectedSession?.FullPrompt;
		}

		public UserControl ConfigureWindowAndCreateControl( VsIntegratedMenuService service, ModalContentWindow window, BottomButtonBar buttonBar )
		{
			return new PromptLookupDialog( service, this );
		}

		public event EventHandler<BottomBarClickEventArgs> RequestClose;

		internal void RequestCommit()
		{
			// Raises a close request as if OK were clicked, so CompleteOrThrow returns the
			// selected prompt.
			RequestClose?.Invoke( this, new BottomBarClickEventArgs( CommonBarButton.OK, null, 0 ) );
		}

		public class SessionNode
		{
			private ModelImpl _ModelImpl;
			private AIConversationHistoryManager.SessionSummary _Summary;

			public string PromptStart { get; private set; }
			public string AgoText => TimeSpanFormatter.FormatTimeSpan( _Summary.TimeStamp );
			public int StepCount => _Summary.StepCount;
			public string TotalTokens => FormatHelper.FormatBigNumberWithKMG( _Summary.TotalTokens );
			public int ErrorCount => _Summary.ToolFailureCount;

			public string FullPrompt => _Summary.UserPrompt;
			public int TotalTokensValue => _Summary.TotalTokens; // For sorting purposes

			public bool MatchesFilter( string filter )
			{
				if ( string.IsNullOrEmpty( filter ) )
					return true;

				// A null prompt counts as empty, and the match is a substring search that ignores
				// case.
				return ( _Summary.UserPrompt ?? "" ).IndexOf( filter, StringComparison.OrdinalIgnoreCase ) >= 0;
			}

			public SessionNode( ModelImpl model, AIConversationHistoryManager.SessionSummary summary )
			{
				_ModelImpl = model;
				_Summary = summary;
				PromptStart = TextExtensions.ShiftToCharacter( summary.UserPrompt, '\n', summary.UserPrompt ) ?? "";
				// A first line of 20 or more characters keeps its first 20 and gains "...", so a
				// line of exactly 20 characters becomes 23.
				if ( PromptStart.Length >= 20 )
					PromptStart = PromptStart.Substring( 0, 20 ) + "...";
			}
		}
	}
}
