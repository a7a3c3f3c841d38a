/*
 * Manages a directory of side-by-side application versions, where each subfolder whose name parses
 * as a System.Version is one installed version described by a key=value summary file inside it,
 * and a root-level key=value file records which version is "main". Every read and write of both
 * files goes through the private KeyValueFile, which loads a whole file into a dictionary and
 * rewrites it completely on Save. VersionInstall writes a folder's summary after an install and
 * InstalledVersion reads it back, so GetVersion with validation accepts a folder only after
 * WriteSummary has run.
 */
using System;
using System.Collections.Generic;
using System.IO;

public class AppVersionStore
{
    private const string ProductSummaryName = "DravidorProductSummary.txt";
    private const string GlobalVersionFile = "version.txt";
    /// <summary>
    /// Root directory holding the version folders and the main-version file; every other path in
    /// this class is combined from it.
    /// </summary>
    private readonly string _path;
    public AppVersionStore(string path) { _path = path; }
    public string Root => _path;

    public string MainVersionName
    {
        // Yields null both when the file or key is missing (Load returns an empty instance) and
        // when reading throws.
        get
        {
            try
            {
                return KeyValueFile.Load(Path.Combine(_path, GlobalVersionFile)).Get("main");
            }
            catch
            {
                return null;
            }
        }
        // Loads first so other keys in the file survive the rewrite; assigning null writes
        // "main=", which Load later skips, so the getter then returns null.
        set
        {
            var cfg = KeyValueFile.Load(Path.Combine(_path, GlobalVersionFile));
            cfg.Set("main", value);
            cfg.Save();
        }
    }

    public InstalledVersion[] Versions
    {
        // Only direct subfolders are listed, in Directory.GetDirectories order; "1.2.3" qualifies,
        // while "beta" or "1" fail TryParse and are skipped. A folder without a summary is still
        // listed, with null Version and Executable.
        get
        {
            var folders = new List<InstalledVersion>();
            foreach (var s in Directory.GetDirectories(_path))
            {
                string name = Path.GetFileName(s);
                System.Version v;
                if (System.Version.TryParse(name, out v))
                {
                    try
                    {
                        folders.Add(new InstalledVersion(this, name)); ;
                    }
                    catch
                    {
                    }
                }
            }
            return folders.ToArray();
        }
    }

    /// <summary>
    /// Only builds the description; nothing is written to disk until WriteSummary is called.
    /// </summary>
    public VersionInstall CreateInstall(string version, string exe)
    {
        return new VersionInstall(this, version, exe);
    }

    /// <summary>
    /// Static and given an explicit root, so it works on any store directory, not just this
    /// instance's.
    /// </summary>
    public static void DeleteVersionFile(string path)
    {
        if (File.Exists(Path.Combine(path, GlobalVersionFile)))
            File.Delete(Path.Combine(path, GlobalVersionFile));
    }

    public InstalledVersion GetVersion(string name, bool validate)
    {
        // Loading happens outside the try, so a summary read failure throws even when validate is
        // false.
        var version = new InstalledVersion(this, name);
        if (validate)
        {
            try
            {
                // Plain string comparison: a folder "1.2" whose summary says "1.2.0" is rejected.
                if (version.Version != name)
                    return null;
                if (version.ExecutablePath == null || !File.Exists(version.ExecutablePath))
                    return null;
            }
            catch
            {
                return null;
            }
        }
        return version;
    }

    private class KeyValueFile
    {
        private readonly string _path;

        /// <summary>
        /// A missing file yields an empty instance still bound to the path, so a later Save creates
        /// it.
        /// </summary>
        public static KeyValueFile Load(string cfgFile)
        {
            var cfg = new KeyValueFile(cfgFile);

            if (!File.Exists(cfgFile))
                return cfg;

            foreach (var l in File.ReadAllLines(cfgFile))
            {
                var delim = l.IndexOf('=');
                // Requiring delim > 0 drops lines with no '=' and lines starting with '='; only
                // the first '=' splits, so "exe=a=b" gives key "exe" and value "a=b".
                if (delim > 0)
                {
                    var key = l.Substring(0, delim).Trim();
                    var val = l.Substring(delim + 1).Trim();
                    // Entries whose trimmed key or value is empty are dropped; for a repeated key
                    // the later line wins.
                    if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(val))
                        cfg.Set(key, val);
                }
            }
            return cfg;
        }

        /// <summary>
        /// Default comparer, so keys are case-sensitive.
        /// </summary>
        Dictionary<string, string> _Entries = new Dictionary<string, string>();

        public KeyValueFile(string cfgFile) { _path = cfgFile; }

        /// <summary>
        /// Overwrites the whole file with the current entries in dictionary enumeration order;
        /// lines Load discarded are gone afterwards.
        /// </summary>
        public void Save()
        {
            if (!string.IsNullOrEmpty(_path))
            {
                using (var sw = new StreamWriter(_path))
                {
                    foreach (var p in _Entries)
                        sw.WriteLine($"{p.Key}={p.Value}");
                }
            }
        }

        public void Set(string skey, string value)
        {
            _Entries[skey] = value;
        }

        public string Get(string skey)
        {
            if (_Entries.TryGetValue(skey, out var value))
                return value;
            return null;
        }
    }

    public class VersionInstall
    {
        public readonly string Version;
        private readonly string _executable;
        public readonly string directory;
        public readonly AppVersionStore owner;

        /// <summary>
        /// The executable name is stored relative to the version folder.
        /// </summary>
        public string ExecutablePath => Path.Combine(directory, _executable);

        public VersionInstall(AppVersionStore owner, string version, string executable)
        {
            this.owner = owner;
            Version = version;
            _executable = executable;
            directory = Path.Combine(owner._path, version);
        }

        /// <summary>
        /// Loads any existing summary first, so keys other than version and exe are kept;
        /// StreamWriter throws if the version folder does not exist yet.
        /// </summary>
        public void WriteSummary()
        {
            var summary = KeyValueFile.Load(Path.Combine(directory, ProductSummaryName));
            summary.Set("version", Version);
            summary.Set("exe", _executable);
            summary.Save();
        }
    }

    public class InstalledVersion
    {
        private readonly KeyValueFile _cfg;
        public readonly string directory;
        public readonly string Name;

        public InstalledVersion(AppVersionStore store, string name)
        {
            // The summary is read once here; later changes on disk are not seen by this instance.
            directory = Path.Combine(store._path, name);
            Name = name;
            _cfg = KeyValueFile.Load(Path.Combine(directory, ProductSummaryName));
        }

        /// <summary>
        /// Comes from the summary, not the folder name, so it can differ from Name.
        /// </summary>
        public string Version => _cfg.Get("version");

        public string Executable => _cfg.Get("exe");

        public string ExecutablePath
        {
            get
            {
                // Null when the summary has no exe key, which GetVersion treats as invalid.
                var exe = Executable;
                if (exe != null)
                    return Path.Combine(directory, exe);
                return null;
            }
        }

        /// <summary>
        /// Only the presence of the marker file matters; its content is ignored.
        /// </summary>
        public bool HasPreventAutoCleanup => File.Exists(Path.Combine(directory, "PreventAutoCleanup.txt"));
    }
}
