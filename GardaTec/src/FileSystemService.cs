/*
 * Serves document storage from the local disk by wrapping file and folder paths in handle objects
 * that read, write and list through System.IO. Deletion can go to the recycle bin instead. On
 * Windows, folder listings come from a shell directory command; on other systems a plain directory
 * scan is used. Both listings map the Directory, ReadOnly and ReparsePoint attributes to the Bold,
 * Italic and Underline render flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

using DravidorDevTools.Documents;

public class FileSystemService : FileSystemBase, IFileSystemService, IDisposable
{
	public void Dispose()
	{
	}

	public IFileHandle OpenFile(DocumentPath path)
	{
		return new FileEntry(path);
	}

	public IItemsProvider2 GetFolder(DocumentPath path)
	{
		return new DirectoryEntry(path);
	}

	public void MoveFile(string oldPath, string newPath)
	{
		File.Move(oldPath, newPath);
	}

	public void DeleteFile(string path, LayoutMode mode = LayoutMode.Default)
	{
		// When the Alternate flag is set, the file is moved to the recycle bin and File.Delete is
		// skipped.
		if (mode.HasFlag(LayoutMode.Alternate))
		{
			RecycleBin.MoveToRecycleBin(path);
			return;
		}
		File.Delete(path);
	}

	public string ReadText(string path)
	{
		// Returns a path, not file contents: the normalized path when the feature flag selects
		// Normalized mode, otherwise the absolute path from Path.GetFullPath.
		if (FeatureFlags2.PathMode == PathMode.Normalized)
			return PathNormalizer.Normalize(path);
		return Path.GetFullPath(path);
	}

	public bool Exists2(string path)
	{
		return File.Exists(path);
	}

	class FileEntry : IFileHandle, IDisposable
	{
		public FileEntry(DocumentPath path)
		{
			Path = path;
		}

		public DocumentPath Path { get; private set; }

		public DateTime LastWriteTime
		{
			get
			{
				// A path that fails the name check yields DateTime.MinValue without touching the
				// disk.
				if (!NameSanitizer.IsValidPath(Path.FullPath))
					return DateTime.MinValue;
				return File.GetLastWriteTime(Path.FullPath);
			}
		}

		public bool Exists
		{
			get
			{
				if (!NameSanitizer.IsValidPath(Path.FullPath))
					return false;
				return File.Exists(Path.FullPath);
			}
		}

		public bool IsReadOnly => false;

		public void Dispose()
		{
		}

		public Stream Open(FileAccessMode mode)
		{
			if (mode == FileAccessMode.Read)
				return new FileStream(Path.FullPath, FileMode.Open, FileAccess.Read);
			// Any mode other than Read uses FileMode.Create, which creates the file or truncates
			// it, so existing contents are lost as soon as the stream opens.
			return new FileStream(Path.FullPath, FileMode.Create, FileAccess.ReadWrite);
		}

		public void UseNewPath(string newPath)
		{
			Path = new DocumentPath(newPath, Path.TargetID, null);
		}
	}

	class DirectoryEntry : IItemsProvider2, IDisposable
	{
		DocumentPath _Path;

		public DirectoryEntry(DocumentPath path)
		{
			_Path = path;
		}

		public void Dispose()
		{
		}

		public NamedFlags[] GetItems()
		{
			List<NamedFlags> items = new List<NamedFlags>();
			// When the shell listing is used, its result is returned as it is and the directory
			// scan below never runs.
			if (EnumerateUsingWSLStat(items))
				return items.ToArray();

			foreach (var e in Directory.GetFileSystemEntries(_Path.FullPath))
			{
				RenderFlags type = RenderFlags.None;
				try
				{
					var attributes = File.GetAttributes(e);
					if ((attributes & FileAttributes.Directory) != 0)
						type |= RenderFlags.Bold;
					if ((attributes & FileAttributes.ReadOnly) != 0)
						type |= RenderFlags.Italic;
					if ((attributes & FileAttributes.ReparsePoint) != 0)
						type |= RenderFlags.Underline;
				}
				catch { }
				// An entry whose attributes can't be read is still listed, but with no render
				// flags.
				items.Add(new NamedFlags(Path.GetFileName(e), type));
			}
			return items.ToArray();
		}

		bool EnumerateUsingWSLStat(List<NamedFlags> items)
		{
			// Returning false on other systems makes GetItems fall back to
			// Directory.GetFileSystemEntries.
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
				return false;

			foreach (FindData entry in Shell.Instance.RunDirCommand(ShellPath.ToShellPath(_Path.FullPath), false))
			{
				// Self and parent entries are skipped so that only real children are listed.
				if (entry.FileName == "." || entry.FileName == "..")
					continue;

				var type = RenderFlags.None;
				if (entry.HasAttributes(FileAttributes.Directory))
					type |= RenderFlags.Bold;
				if (entry.HasAttributes(FileAttributes.ReadOnly))
					type |= RenderFlags.Italic;
				if (entry.HasAttributes(FileAttributes.ReparsePoint))
					type |= RenderFlags.Underline;

				items.Add(new NamedFlags(entry.FileName, type));
			}

			return true;
		}
	}
}
