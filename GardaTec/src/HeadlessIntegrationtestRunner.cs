/*
 * Loads an extension assembly, creates an instance of each concrete IAsyncSearcher type in it as a
 * test harness, and runs each harness once per variant it reports. A .testlist file beside the
 * output file filters the runs: a key prefixed with '-' is skipped, and a key not yet listed is
 * appended as enabled. Results are merged into the XML report at the output path, replacing
 * earlier entries that have the same test ID. A message box then reports the pass and fail counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.IDE.GUI.IntegrationTests;

public class IntegrationTestRunner
{
    private readonly string _extensionsPath;
    private readonly string _outputFile;

    public IntegrationTestRunner(string extensionsPath, string outputFile)
    {
        _extensionsPath = extensionsPath;
        _outputFile = outputFile;
    }

    public async Task RunTestsAsync(MainController context)
    {

        var asm = Assembly.LoadFrom(this._extensionsPath);
        List<IAsyncSearcher> allTestHarnesses = new List<IAsyncSearcher>();
        foreach (var type in asm.GetTypes())
        {
            if (typeof(IAsyncSearcher).IsAssignableFrom(type) && !type.IsAbstract)
            {
                // Each matching type needs a public parameterless constructor; interfaces and
                // abstract types that match are skipped.
                allTestHarnesses.Add((IAsyncSearcher)Activator.CreateInstance(type));
            }
        }
        // Harnesses receive the folder of the loaded assembly as their working directory.
        var ctx = new TestRunContext(context, Path.GetDirectoryName(this._extensionsPath));
        int sucessfulTests = 0, failedTests = 0;
        var results = new List<TestResult>();
        var testFilter = new TestListFile(Path.ChangeExtension(this._outputFile, ".testlist"));
        foreach (var test in allTestHarnesses)
        {
            // FindMatches supplies the variant names. A null result runs the harness once under
            // the variant "default".
            var variants = test.FindMatches(ctx) ?? new string[] { "default" };

            foreach (var variant in variants)
            {
                string error = null;
                // Duration is the local wall-clock time in milliseconds since st, and st is also
                // stored as the timestamp.
                DateTime st = DateTime.Now;
                var ID = new IntegrationTestID()
                {
                    Assembly = asm.GetName().Name,
                    Class = test.GetType().Name,
                    Variant = variant,
                };
                // Tests that are skipped produce no result entry and count as neither passed nor
                // failed.
                if (!testFilter.TryBeginTest(ID))
                    continue;
                // Any exception marks the variant as failed, and the exception's full text becomes
                // the stored error.
                try
                {
                    await test.FindMatchesAsync(ctx, variant);
                    ++sucessfulTests;
                }
                catch (Exception ex)
                {
                    ++failedTests;
                    error = ex.ToString();
                }
                results.Add(new TestResult() { TestID = ID, Error = error, Duration = (int)(DateTime.Now - st).TotalMilliseconds, Timestamp = st });
            }
        }
        // The list file is written only when this run appended new keys.
        testFilter.Save();
        if (File.Exists(this._outputFile))
        {
            var allPastResults = ConfigSerializer.ReadFromXmlFile<TestRunReport>(this._outputFile);
            // Keying past results by ID lets a rerun overwrite only the tests it actually ran.
            // ToDictionary throws if the stored report holds a duplicate ID.
            var dict = allPastResults.TestResults.ToDictionary(x => x.TestID, x => x);
            foreach (var n in results)
            {
                dict[n.TestID] = n;
            }

            ConfigSerializer.WriteToXmlFile(new TestRunReport() { TestResults = dict.Values.ToArray() }, this._outputFile);
        }
        else
            ConfigSerializer.WriteToXmlFile(new TestRunReport() { TestResults = results.ToArray() }, this._outputFile);

        if (failedTests == 0)
            context.Owner.Messages.ShowMessage($"All {sucessfulTests} tests passed", CommonMessageBoxImageType.Info);
        else
            context.Owner.Messages.ShowMessage($"{failedTests} tests failed, {sucessfulTests} tests passed", CommonMessageBoxImageType.Error);

    }

    /// <summary>
    /// Parses the .testlist once, at construction. Each line is a test key, optionally prefixed
    /// with '-' to disable it; for example, "-Asm:Cls:default" disables that key.
    /// </summary>
    private class TestListFile
    {
        private string _path;
        private List<string> _lines;
        private bool _modified;
        private Dictionary<string, bool> _disabledTests = new Dictionary<string, bool>();

        public TestListFile(string path)
        {
            _path = path;
            if (File.Exists(path))
            {
                _lines = File.ReadAllLines(path).ToList();
                foreach (var line in _lines)
                {
                    // TrimStart strips every leading dash. If a key appears on more than one line,
                    // the last line wins.
                    _disabledTests[line.TrimStart('-')] = line.StartsWith("-");
                }
            }
            else
                _lines = new List<string>();
        }

        public bool TryBeginTest(IntegrationTestID id)
        {
            string key = id.ToString();
            if (_disabledTests.TryGetValue(key, out bool disabled))
                return !disabled;
            // The key is registered at once, so meeting it again in the same run finds it enabled
            // instead of appending it twice.
            _disabledTests[key] = false;
            _lines.Add(key);
            _modified = true;
            return true;
        }

        public void Save()
        {
            if (_modified)
                File.WriteAllLines(_path, _lines);
        }
    }
}

/// <summary>
/// Bundles the controller with the directory of the loaded extension assembly, for use by the
/// harnesses.
/// </summary>
public class TestRunContext
{
    public readonly MainController Context;
    public readonly string WorkingDirectory;
    public TestRunContext(MainController context, string workingDirectory)
    {
        this.Context = context;
        this.WorkingDirectory = workingDirectory;
    }
}
