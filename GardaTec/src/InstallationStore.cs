/*
 * Manages a root folder in which each installed version lives in a subfolder named after its
 * version. A version.txt file at the root records the "main" version. Each subfolder holds a
 * summary file of key=value lines with "version" and "exe" entries. InstallTarget writes that
 * summary for a new version, and InstalledVersion reads it back. SettingsFile is the shared
 * key=value reader and writer behind both.
 */
using System;
using System.Collections.Generic;
using System.IO;

public class InstallationStore
{
	private const string ProductSummaryEntryFileName = "DravidorProductSummary.txt";
	private const string GlobalVersionSummaryFileName = "version.txt";

	private readonly string updatesRootDir;

	public InstallationStore(string rootDir)
	{
		this.updatesRootDir = rootDir;
	}

	public string RootFolder => updatesRootDir;

	public string MainVersion
	{
		get
		{
			try
			{
				// A missing file gives null, because Load returns an empty set of values. Any read
				// error is also turned into null.
				return SettingsFile.Load(Path.Combine(updatesRootDir, GlobalVersionSummaryFileName)).Get("main");
			}
			catch
			{
				return null;
			}
		}
		set
		{
			// Rewrites the whole file, keeping any other keys that were read from it.
			var info = SettingsFile.Load(Path.Combine(updatesRootDir, GlobalVersionSummaryFileName));
			info.Set("main", value);
			info.Save();
		}
	}

	public InstalledVersion[] InstalledVersions
	{
		get
		{
			var output = new List<InstalledVersion>();
			foreach(var dir in Directory.GetDirectories(updatesRootDir))
			{
				// Only folder names that parse as a Version are considered, so "2.1.0" is listed
				// and "backup" is skipped. A qualifying folder without a summary file is still
				// listed, with a null Version.
				if(Version.TryParse(Path.GetFileName(dir), out var v))
				{
					try
					{
						// A version whose summary cannot be read is left out rather than failing
						// the whole listing.
						output.Add(new InstalledVersion(this, Path.GetFileName(dir)));
					}
					catch
					{

					}
				}
			}

			return output.ToArray();
		}
	}

	public InstallTarget CreateTarget(string version, string exePath)
	{
		return new InstallTarget(this, version, exePath);
	}

	public static void ClearVersionFile(string targetDir)
	{
		if(File.Exists(Path.Combine(targetDir, GlobalVersionSummaryFileName)))
			File.Delete(Path.Combine(targetDir, GlobalVersionSummaryFileName));
	}

	public InstalledVersion FindVersion(string version, bool onlyIfPresent)
	{
		// When onlyIfPresent is false, the entry is returned without checking, even if its folder
		// does not exist.
		InstalledVersion output = new InstalledVersion(this, version);
		if(onlyIfPresent)
		{
			try
			{
				// The summary's version must equal the requested string exactly. For example, a
				// request for "2.1" does not match a summary that says "2.1.0".
				if (output.Version != version)
					return null;
				if (output.ExecutablePath == null || !File.Exists(output.ExecutablePath))
					return null;
			}
			catch
			{
				return null;
			}
		}
		return output;
	}

	private class SettingsFile
	{
		private readonly string path;

		public static SettingsFile Load(string path)
		{
			var result = new SettingsFile(path);
			if (File.Exists(path))
			{
				foreach (var line in File.ReadAllLines(path))
				{
					// Only the first '=' splits the line, so "exe=a=b" gives the key "exe" and the
					// value "a=b". A line that starts with '=' is ignored because its index is 0.
					int index = line.IndexOf('=');
					if (index > 0)
					{
						string key = line.Substring(0, index).Trim();
						string value = line.Substring(index + 1).Trim();
						// Entries with an empty key or an empty value are dropped. A repeated key
						// keeps the later value.
						if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
							result.Set(key, value);
					}
				}
			}
			return result;
		}

		private Dictionary<string, string> values = new Dictionary<string, string>();

		public SettingsFile(string path)
		{
			this.path = path;
		}

		public void Save()
		{
			// A file is only written when a path was given.
			if (!string.IsNullOrEmpty(path))
			{
				// Overwrites the file with one key=value line per entry.
				using (var writer = new StreamWriter(path))
				{
					foreach (var pair in values)
						writer.WriteLine(pair.Key + "=" + pair.Value);
				}
			}
		}

		public void Set(string key, string value)
		{
			values[key] = value;
		}

		public string Get(string key)
		{
			if (!values.TryGetValue(key, out var value))
				return null;
			return value;
		}
	}
	
	public class InstallTarget
	{
		public readonly string Version;
		private readonly string exeName;
		public readonly string folder;
		public readonly InstallationStore owner;
		public string ExecutablePath => Path.Combine(folder, exeName);

		public InstallTarget(InstallationStore store, string version, string exeName)
		{
			this.owner = store;
			this.Version = version;
			this.exeName = exeName;
			// The folder comes from the store root plus the version. WriteSummary therefore
			// expects that folder to exist already.
			folder = Path.Combine(store.updatesRootDir, version);
		}

		public void WriteSummary()
		{
			var file = SettingsFile.Load(Path.Combine(folder, ProductSummaryEntryFileName));
			file.Set("version", Version);
			file.Set("exe", exeName);
			file.Save();
		}
	}

	public class InstalledVersion
	{
		private readonly SettingsFile info;
		public readonly string folder;
		public readonly string name;

		public InstalledVersion(InstallationStore store, string dirName)
		{
			folder = Path.Combine(store.updatesRootDir, dirName);
			name = dirName;
			info = SettingsFile.Load(Path.Combine(folder, ProductSummaryEntryFileName));
		}

		public string Version => info.Get("version");
		public string ExeName => info.Get("exe");
		public string ExecutablePath
		{
			get
			{
				var output = ExeName;
				if (output != null)
					return Path.Combine(folder, output);
				else
					return null;
			}
		}
		/// <summary>
		/// Cleanup is blocked simply by the presence of this marker file in the version folder; its
		/// content is not read.
		/// </summary>
		public bool IsCleanupBlocked => File.Exists(Path.Combine(folder, "PreventAutoCleanup.txt"));
	}
}
