using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DravidorDevTools.Documents;

namespace Dravidor.IDE.Framework.Auxiliary
{
	/// <summary>
	/// The workspaces the user has opened, newest first on the start page, with the files opened in
	/// each; kept in an XML file.
	/// </summary>
	public class RecentWorkspaceList
	{
		readonly string _FileName;
		List<WorkspaceRecord> _Records = new List<WorkspaceRecord>();

		public RecentWorkspaceList(string fileName)
		{
			_FileName = fileName;
			try
			{
				if (File.Exists(fileName))
					_Records = ConfigSerializer.Load<List<WorkspaceRecord>>(fileName) ?? _Records;
			}
			catch (Exception)
			{
				// A damaged list starts empty; it is written anew on the next save.
			}
		}

		public class WorkspaceRecord
		{
			public string Path;
			public DateTime LastLoadTime;
			public List<FileRecord> Files = new List<FileRecord>();

			/// <summary>
			/// Notes that a file of this workspace was edited: it joins the workspace's files with
			/// the time of the change.
			/// </summary>
			public void ReportDocumentState(DocumentPath path, VisualDocumentState.Kind kind)
			{
				if (kind != VisualDocumentState.Kind.DocumentModified)
					return;
				lock (Files)
				{
					int i = Files.FindIndex(f => f.Path == path);
					var record = i >= 0 ? Files[i] : new FileRecord { Path = path, LastLoadTime = DateTime.Now };
					record.LastSaveTime = DateTime.Now;
					if (i >= 0)
						Files[i] = record;
					else
						Files.Add(record);
				}
			}
		}

		public struct FileRecord
		{
			[XmlIgnore]
			public DocumentPath Path
			{
				get => FullPath == null ? default : new DocumentPath(FullPath);
				set => FullPath = value.FullPath;
			}

			public string FullPath;
			public DateTime LastLoadTime;
			public DateTime LastSaveTime;
		}

		/// <summary>
		/// The record of a workspace, created when it is first seen; each call counts as loading it.
		/// </summary>
		public WorkspaceRecord GetEntry(string workspacePath)
		{
			lock (_Records)
			{
				var record = _Records.FirstOrDefault(r => string.Equals(r.Path, workspacePath, StringComparison.OrdinalIgnoreCase));
				if (record == null)
					_Records.Add(record = new WorkspaceRecord { Path = workspacePath });
				record.LastLoadTime = DateTime.Now;
				return record;
			}
		}

		/// <summary>
		/// Notes that a file was opened in a workspace.
		/// </summary>
		public void AddOpenedWorkspaceFile(DocumentPath file, string workspacePath)
		{
			var ws = GetEntry(workspacePath);
			lock (ws.Files)
			{
				int i = ws.Files.FindIndex(f => f.Path == file);
				var record = i >= 0 ? ws.Files[i] : new FileRecord { Path = file };
				record.LastLoadTime = DateTime.Now;
				if (i >= 0)
					ws.Files[i] = record;
				else
					ws.Files.Add(record);
			}
		}

		/// <summary>
		/// The path of the workspace that was last loaded with <paramref name="path"/>: a workspace
		/// that is that file or folder itself, or one that opened that file; null when none did.
		/// </summary>
		public string GetRecentWorkspaceForPath(DocumentPath path)
		{
			if (path.FullPath == null)
				return null;
			WorkspaceRecord[] records;
			lock (_Records)
				records = _Records.ToArray();
			foreach (var r in records.OrderByDescending(r => r.LastLoadTime))
			{
				if (string.Equals(r.Path, path.FullPath, StringComparison.OrdinalIgnoreCase))
					return r.Path;
				lock (r.Files)
					if (r.Files.Any(f => string.Equals(f.FullPath, path.FullPath, StringComparison.OrdinalIgnoreCase)))
						return r.Path;
			}
			return null;
		}

		public WorkspaceRecord[] GetListOfRecentWorkspaces()
		{
			lock (_Records)
				return _Records.ToArray();
		}

		/// <summary>
		/// Takes an entry off the list: the file from its workspace, or, with a default file record,
		/// the whole workspace. The list is saved at once.
		/// </summary>
		public void UpdateFileDetailsOnSave(WorkspaceRecord workspace, FileRecord file)
		{
			if (file.FullPath == null)
			{
				lock (_Records)
					_Records.Remove(workspace);
			}
			else
			{
				lock (workspace.Files)
					workspace.Files.RemoveAll(f => f.Path == file.Path);
			}
			Save();
		}

		public void Save()
		{
			WorkspaceRecord[] records;
			lock (_Records)
				records = _Records.ToArray();
			ConfigSerializer.Save(records.ToList(), _FileName, null);
		}
	}
}
