using System;
using System.Collections.Generic;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor;

namespace DravidorDevTools.Editor.Coordinates
{
	public enum NavigationDirection
	{
		Backward,
		Forward,
		PreviousError,
		NextError,
		PreviousMessage,
		NextMessage,
	}

	/// <summary>
	/// The places the user jumped between, for the Back and Forward commands of the editor.
	/// </summary>
	public interface IDocumentHistory
	{
		/// <summary>
		/// Starts following the caret of a document shown in an editor.
		/// </summary>
		NavigationHistoryTracker CreateTracker(IProjectDocument document, SourceCoordinates position);

		/// <summary>
		/// Steps one place back or forward; null when there is no place in that direction.
		/// </summary>
		DocumentHistory.HistoryPoint GoTo(NavigationDirection direction);
	}

	/// <summary>
	/// A navigation history: a jump (a navigation, or a caret move in another document than the last
	/// one) adds a place after the current one, dropping the places that were ahead; moving the caret
	/// within a document only updates the current place.
	/// </summary>
	public class DocumentHistory : IDocumentHistory
	{
		/// <summary>At most this many places are kept; the oldest go first.</summary>
		public const int MaxPoints = 100;

		readonly List<HistoryPoint> _Points = new List<HistoryPoint>();
		int _Current = -1;
		int _SuspendCount;

		public NavigationHistoryTracker CreateTracker(IProjectDocument document, SourceCoordinates position)
		{
			var tracker = new NavigationHistoryTracker(this, document.FullPath);
			tracker.Update(position, CaretMoveReason.Navigation);
			return tracker;
		}

		public HistoryPoint GoTo(NavigationDirection direction)
		{
			int target = _Current + (direction == NavigationDirection.Backward ? -1 : 1);
			if (target < 0 || target >= _Points.Count)
				return null;
			_Current = target;
			return _Points[target];
		}

		internal void Record(DocumentPath document, SourceCoordinates position, bool isJump)
		{
			// Moves made while going back or forward are the history's own.
			if (_SuspendCount > 0)
				return;
			var current = _Current >= 0 ? _Points[_Current] : null;
			if (current != null && !isJump && current.Document == document)
			{
				current.Position = position;
				return;
			}
			if (current != null && current.Document == document && current.Position == position)
				return;
			_Points.RemoveRange(_Current + 1, _Points.Count - _Current - 1);
			_Points.Add(new HistoryPoint(this, document, position));
			if (_Points.Count > MaxPoints)
				_Points.RemoveAt(0);
			_Current = _Points.Count - 1;
		}

		/// <summary>A place in a document that the user was at.</summary>
		public class HistoryPoint
		{
			readonly DocumentHistory _Owner;

			internal HistoryPoint(DocumentHistory owner, DocumentPath document, SourceCoordinates position)
			{
				_Owner = owner;
				Document = document;
				Position = position;
			}

			internal DocumentPath Document { get; }
			internal SourceCoordinates Position { get; set; }

			public DocumentPath GetDocument() => Document;

			public SourceCoordinates GetPosition() => Position;

			/// <summary>
			/// While held, moving the caret to this place is not recorded as a new jump.
			/// </summary>
			public IDisposable TakeHistoryReference()
			{
				var owner = _Owner;
				owner._SuspendCount++;
				return new DisposeHelper(() => owner._SuspendCount--);
			}
		}
	}

	/// <summary>
	/// Follows the caret of one editor and reports its moves to the history; a deactivated tracker
	/// reports nothing until the caret moves again.
	/// </summary>
	public class NavigationHistoryTracker : IDisposable
	{
		DocumentHistory _History;
		readonly DocumentPath _Document;
		bool _NextMoveIsJump = true;

		internal NavigationHistoryTracker(DocumentHistory history, DocumentPath document)
		{
			_History = history;
			_Document = document;
		}

		/// <summary>
		/// The first move after the editor is activated again counts as a jump to this document.
		/// </summary>
		public void Update(SourceCoordinates position, CaretMoveReason reason)
		{
			_History?.Record(_Document, position, _NextMoveIsJump || reason == CaretMoveReason.Navigation);
			_NextMoveIsJump = false;
		}

		public void Deactivate() => _NextMoveIsJump = true;

		public void Dispose() => _History = null;
	}
}
