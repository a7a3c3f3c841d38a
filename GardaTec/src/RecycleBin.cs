using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Deletes files so that they can be restored: into the Windows recycle bin, or elsewhere into the
/// desktop's trash (the freedesktop.org layout: the file under Trash/files, where it came from and
/// when under Trash/info).
/// </summary>
public static class RecycleBin
{
	public static void MoveToRecycleBin(string path)
	{
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
			Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
			return;
		}

		string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
		if (string.IsNullOrEmpty(dataHome))
			dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
		string files = Path.Combine(dataHome, "Trash", "files"), info = Path.Combine(dataHome, "Trash", "info");
		Directory.CreateDirectory(files);
		Directory.CreateDirectory(info);

		// A name already in the trash gets a number, as file managers do.
		string name = Path.GetFileName(path), trashName = name;
		for (int i = 2; File.Exists(Path.Combine(files, trashName)) || File.Exists(Path.Combine(info, trashName + ".trashinfo")); i++)
			trashName = Path.GetFileNameWithoutExtension(name) + "." + i + Path.GetExtension(name);

		File.WriteAllText(Path.Combine(info, trashName + ".trashinfo"), "[Trash Info]\nPath=" + Uri.EscapeDataString(Path.GetFullPath(path)).Replace("%2F", "/") + "\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\n");
		File.Move(path, Path.Combine(files, trashName));
	}
}
