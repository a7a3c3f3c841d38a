using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Documents;

namespace Dravidor.IDE.Framework.ProjectSystem
{
	/// <summary>
	/// The view state of each document of the workspace (first visible line, caret), saved with the
	/// workspace and given back to an editor that opens the document again. An open editor is asked
	/// for its live state when the states are saved and when it closes.
	/// </summary>
	public class DocumentStateCache
	{
		readonly Dictionary<DocumentPath, PersistentDocumentState> _Stored = new Dictionary<DocumentPath, PersistentDocumentState>();
		readonly Dictionary<DocumentPath, Func<PersistentDocumentState>> _Open = new Dictionary<DocumentPath, Func<PersistentDocumentState>>();

		/// <summary>
		/// Follows an open document: storedState gets what was saved for it (an invalid path when
		/// nothing was), and capture is asked for its state until the returned handle is disposed.
		/// </summary>
		public IDisposable Track(DocumentPath path, out PersistentDocumentState storedState, Func<PersistentDocumentState> capture)
		{
			lock (_Stored)
			{
				_Stored.TryGetValue(path, out storedState);
				_Open[path] = capture;
			}
			return new Registration(this, path, capture);
		}

		public void ResetStates()
		{
			lock (_Stored)
				_Stored.Clear();
		}

		/// <summary>
		/// The states to save: the live state of each open document, the stored one of the others.
		/// </summary>
		public PersistentDocumentState[] SnapshotStates()
		{
			lock (_Stored)
			{
				foreach (var open in _Open)
					_Stored[open.Key] = open.Value();
				return _Stored.Values.ToArray();
			}
		}

		public void RestoreStates(PersistentDocumentState[] states)
		{
			lock (_Stored)
			{
				_Stored.Clear();
				foreach (var state in states ?? Array.Empty<PersistentDocumentState>())
					if (state.Path.IsValid)
						_Stored[state.Path] = state;
			}
		}

		sealed class Registration : IDisposable
		{
			DocumentStateCache _Owner;
			readonly DocumentPath _Path;
			readonly Func<PersistentDocumentState> _Capture;

			public Registration(DocumentStateCache owner, DocumentPath path, Func<PersistentDocumentState> capture)
			{
				_Owner = owner;
				_Path = path;
				_Capture = capture;
			}

			/// <summary>
			/// The document's last state is kept for the next time it opens.
			/// </summary>
			public void Dispose()
			{
				var owner = _Owner;
				_Owner = null;
				if (owner == null)
					return;
				lock (owner._Stored)
				{
					if (owner._Open.TryGetValue(_Path, out var capture) && capture == _Capture)
					{
						owner._Open.Remove(_Path);
						owner._Stored[_Path] = _Capture();
					}
				}
			}
		}
	}
}
