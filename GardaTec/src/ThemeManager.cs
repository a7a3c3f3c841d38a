/*
 * Loads theme files from the personal and shared theme folders, picks the starting theme from
 * stored layout settings, and keeps the user's font choices alongside it. Callers first set a
 * pending choice in PreselectedTheme, through ResetPreselectedTheme or SaveCustomTheme. ApplyTheme
 * then copies that choice into SelectedTheme. The SelectedTheme setter raises a change
 * notification, asks the parent to apply the layout theme, and for file themes assigns the theme
 * data with the current fonts to the core's LayoutSelectionFile, which the constructor reads back.
 * LoadSettingsDocument builds the resource settings, can inject the remembered fonts, and can swap
 * uninstalled fonts for fallbacks. FileTheme reads its document and display name lazily from disk.
 */
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Theming;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public class ThemeManager : NotifyPropertyChangedImpl
{
    /// <summary>
    /// The preselected theme is only a pending choice; nothing is applied until ApplyTheme copies
    /// it into the selected theme.
    /// </summary>
    private ITheme _selectedTheme, _preselectedTheme;
    private readonly MainController _parent;
    private readonly string _customThemePath, _resourceInfoPath;
    /// <summary>
    /// Slots equal to the resource document's own fonts are reset by ExceptDefaults in ApplyTheme,
    /// so only fonts that differ are kept.
    /// </summary>
    private FontSet _lastKnownFonts;
    /// <summary>
    /// ToArray returns a snapshot, so callers are not affected when SaveCustomTheme later replaces
    /// the custom entry.
    /// </summary>
    public IEnumerable<ITheme> LoadedThemes => _LoadedThemes.Values.ToArray();

    /// <summary>
    /// Unlike LoadedThemes, this exposes the live dictionary values.
    /// </summary>
    internal IEnumerable<FileTheme> ThemeList => _LoadedThemes.Values;

    public ITheme SelectedTheme
    {
        get => _selectedTheme;
        // _lastKnownFonts must already be current before this setter runs, because file themes
        // write it into LayoutSelectionFile; ApplyTheme updates the fonts first for this reason.
        set
        {
            _selectedTheme = value;
            OnPropertyChanged(nameof(SelectedTheme));
            NotifyHostThemeChanged();
            if (value is FileTheme theme)
                _parent.core.LayoutSelectionFile = theme.CreateThemeData(_lastKnownFonts);
        }
    }
    public ITheme PreselectedTheme
    {
        get => _preselectedTheme;
        set
        {
            _preselectedTheme = value;
            OnPropertyChanged(nameof(PreselectedTheme));
        }
    }


    public ThemeManager(MainController parent, string customThemePath, string resInfoPath)
    {
        _parent = parent;
        _customThemePath = customThemePath;
        _resourceInfoPath = resInfoPath;
        // The personal folder is scanned first, so a shared theme with the same display name
        // overwrites the personal one under that key.
        foreach (var dir in new[] { parent.core.PersonalThemesPath, parent.core.SharedThemesPath })
            if (Directory.Exists(dir))
                foreach (var file in Directory.GetFiles(dir, "*.theme"))
                {
                    // Reading the name can throw here, because Name reads the file; such a file is
                    // reported and skipped while the others still load.
                    try
                    {
                        var def = new FileTheme(this, file);
                        _LoadedThemes[def.Name] = def;
                    }
                    catch (Exception ex)
                    {
                        ErrorReporter.ReportException(parent.core, ex, "failed to load " + file);
                    }
                }

        SavedThemeSettings prefs;
        // If the stored settings cannot be read, a default SavedThemeSettings is used. Its null Name
        // then leads to the "Dark" fallback below.
        try { prefs = _parent.core.LayoutSelectionFile; } catch { prefs = default; }

        FileTheme theme;
        // The fallback order is the stored name, then "Dark", then the dictionary's first entry;
        // with no themes loaded, first.Value is null and so is the selected theme.
        if (prefs.Name == null || !_LoadedThemes.TryGetValue(prefs.Name, out theme))
            if (!_LoadedThemes.TryGetValue("Dark", out theme))
            {
                var first = _LoadedThemes.FirstOrDefault();
                theme = first.Value;
            }

        // A font that is missing or cannot be parsed becomes a default specifier.
        _lastKnownFonts = new FontSet
        {
            Control = PortableFontSpecifier.TryParse(prefs.GuiFont).GetValueOrDefault(),
            Header = PortableFontSpecifier.TryParse(prefs.HeaderFont).GetValueOrDefault(),
            Code = PortableFontSpecifier.TryParse(prefs.CodeFont).GetValueOrDefault(),
        };

        // Assigning the field directly skips the setter, so construction raises no notification,
        // does not call the host, and does not write LayoutSelectionFile.
        _selectedTheme = theme;
    }

    private Dictionary<string, FileTheme> _LoadedThemes = new Dictionary<string, FileTheme>();


    internal FontSet Fonts => _lastKnownFonts;

    /// <summary>
    /// Discards any pending choice by copying the selected theme into PreselectedTheme, which
    /// raises its notification, and returns that theme.
    /// </summary>
    public ITheme ResetPreselectedTheme()
    {
        return PreselectedTheme = SelectedTheme;
    }

    /// <summary>
    /// A null fonts argument keeps the remembered fonts. Otherwise each slot that matches the
    /// document's own font (LoadFonts(false)) is stored as default. The fonts are updated before
    /// SelectedTheme is assigned, and the host then receives a document that carries those fonts.
    /// </summary>
    public void ApplyTheme(FontSet? fonts)
    {
        if (PreselectedTheme == null)
            return;
        if (fonts.HasValue)
            _lastKnownFonts = fonts.Value.ExceptDefaults(LoadFonts(false));

        SelectedTheme = PreselectedTheme;
        _parent.Owner.Themes.ApplySettings(LoadSettingsDocument(true));
    }

    internal void NotifyHostThemeChanged()
    {
        _parent.ApplyLayoutTheme(_selectedTheme as FileTheme);
    }

    /// <summary>
    /// Reloading the file as a new FileTheme avoids the cached document and name of the old entry.
    /// The new theme is stored under "Custom" whatever name its file gives, and it is only
    /// preselected, not applied.
    /// </summary>
    public void SaveCustomTheme(SettingsTree settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_customThemePath));
        settings.Save(_customThemePath, SaveMode.WithHeader, "Custom");
        _LoadedThemes.Remove("Custom");
        var td = new FileTheme(this, _customThemePath);
        _LoadedThemes["Custom"] = td;
        OnPropertyChanged(nameof(LoadedThemes));
        PreselectedTheme = td;
    }

    /// <summary>
    /// Reads the three font entries from the resource document without injected fonts; an absent
    /// entry becomes a default specifier. With useLastKnown, each valid remembered slot replaces
    /// the document's value.
    /// </summary>
    public FontSet LoadFonts(bool useLastKnown)
    {
        var opts = LoadSettingsDocument(false);
        var fonts = new FontSet()
        {
            Control = PortableFontSpecifier.TryParse(opts.GetRoot().LookupOutermostElementForPath<SettingsTree.SettingEntry>(GetFontOption("Control"), out _)?.GetValue()).GetValueOrDefault(),
            Header = PortableFontSpecifier.TryParse(opts.GetRoot().LookupOutermostElementForPath<SettingsTree.SettingEntry>(GetFontOption("Header"), out _)?.GetValue()).GetValueOrDefault(),
            Code = PortableFontSpecifier.TryParse(opts.GetRoot().LookupOutermostElementForPath<SettingsTree.SettingEntry>(GetFontOption("Code"), out _)?.GetValue()).GetValueOrDefault()
        };

        if (useLastKnown)
            fonts = fonts.MergeWith(_lastKnownFonts);

        return fonts;
    }

    /// <summary>
    /// Builds a backslash-separated path under the host's option root, for example
    /// "&lt;root&gt;\Fonts\Code"; the fallback variant uses "Fallback Fonts" instead.
    /// </summary>
    private string GetFontOption(string type) => $@"{_parent.Owner.Themes.GetOptionRootNode()}\Fonts\{type}";
    private string GetFallbackForFontOption(string type) => $@"{_parent.Owner.Themes.GetOptionRootNode()}\Fallback Fonts\{type}";

    /// <summary>
    /// Loads a fresh copy from disk on every call, so changes made to the returned tree do not
    /// carry over between calls.
    /// </summary>
    internal SettingsTree LoadSettingsDocument(bool useLastKnown)
    {
        var opts = SettingsTree.Load(_resourceInfoPath, false);
        if (useLastKnown)
        {
            // Each remembered slot is written as whatever AsStringIfDefined yields for it.
            opts.SetValue(GetFontOption("Control"), _lastKnownFonts.Control.AsStringIfDefined);
            opts.SetValue(GetFontOption("Header"), _lastKnownFonts.Header.AsStringIfDefined);
            opts.SetValue(GetFontOption("Code"), _lastKnownFonts.Code.AsStringIfDefined);
        }

        if (FeatureFlags2.IsEnabled())
        {
            // Any exception, including a null fallback entry at the substitution step, ends the
            // check for the remaining slots and is reported; the document is still returned with
            // the substitutions made so far.
            try
            {
                var start = DateTime.Now;
                // The set of installed family names is built once per call and is covered by the
                // timing reported below.
                var installed = DataExtensions.ToHashSet2<string>(System.Windows.Media.Fonts.SystemFontFamilies.Select(f => f.Source), null);
                foreach (var option in new[] { "Control", "Header", "Code" })
                {
                    var branch = opts.GetRoot().LookupOutermostElementForPath<SettingsTree.SettingEntry>(GetFontOption(option), out _);
                    if (branch == null)
                        continue;

                    var literalValue = PortableFontSpecifier.TryParse(branch.GetValue());
                    if (!literalValue.HasValue)
                        continue;

                    // A slot is left alone when its entry is absent, does not parse, or names an
                    // installed family; only an uninstalled family is replaced with the value from
                    // the same slot under Fallback Fonts.
                    if (installed.Contains(literalValue.Value.FontFamily ?? ""))
                        continue;
                    var substitute = opts.GetRoot().LookupOutermostElementForPath<SettingsTree.SettingEntry>(GetFallbackForFontOption(option), out _);
                    opts.SetValue(GetFontOption(option), substitute.GetValue());
                }
                var duration = DateTime.Now - start;
                ErrorReporter.ReportStatus(_parent.core, PriorityLevel.Low, $"Font check took {duration.TotalMilliseconds:f0} msec", LogFlags.None);
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(_parent.core, ex, "font check failed");
            }
        }

        return opts;
    }


    /// <summary>
    /// Theme backed by one file. Its document and name are cached on first access, so later edits
    /// to the file are not seen by this instance.
    /// </summary>
    internal class FileTheme : ITheme
    {
        private readonly ThemeManager _parent;
        private readonly string _path;
        private SettingsTree _config;
        private string _name;
        private bool _isActive;

        public FileTheme(ThemeManager parent, string path)
        {
            _parent = parent;
            _path = path;
        }

        public string FilePath => _path;

        public SettingsTree LoadDocument()
        {
            return SettingsTree.Load(FilePath, false);
        }
        public SettingsTree Document => _config ?? (_config = LoadDocument());
        public string Name => _name ?? (_name = GetThemeName());

        public override string ToString()
        {
            return Name;
        }

        public bool IsActive
        {
            get
            {
                return _isActive;
            }
            internal set
            {
                _isActive = value;
            }
        }

        private string GetThemeName()
        {
            // Reads the whole file only to inspect its first line.
            var lines = File.ReadAllLines(FilePath);
            // A first line starting with '#' gives the display name; for example, "# Dark" becomes
            // "Dark" after the trims. Otherwise the file name without its extension is used.
            if (lines.Length > 0 && lines[0].TrimStart().StartsWith("#"))
                return lines[0].Trim().TrimStart('#').Trim();
            return Path.GetFileNameWithoutExtension(FilePath);
        }

        /// <summary>
        /// The colors come from fixed paths in the theme document, and each is null when its entry
        /// is absent; the fonts come from the given set, not from the document.
        /// </summary>
        public SavedThemeSettings CreateThemeData(FontSet fonts)
        {
            int i;
            return new SavedThemeSettings()
            {
                Name = Name,
                Foreground = Document.GetRoot().LookupOutermostElementForPath<SettingsTree.SettingEntry>("GUI Elements/Control/Text", out i)?.GetValue(),
                Background = Document.GetRoot().LookupOutermostElementForPath<SettingsTree.SettingEntry>("GUI Elements/Control/Fill", out i)?.GetValue(),
                Splash = Document.GetRoot().LookupOutermostElementForPath<SettingsTree.SettingEntry>("GUI Elements/BoldPanel/Fill", out i)?.GetValue(),
                GuiFont = fonts.Control.AsStringIfDefined,
                HeaderFont = fonts.Header.AsStringIfDefined,
                CodeFont = fonts.Code.AsStringIfDefined
            };
        }

        /// <summary>
        /// Merges this theme's cached document into the target tree.
        /// </summary>
        public void ApplyToDocument(SettingsTree target) => Document.MergeInto(target);
    }

    /// <summary>
    /// Minimal theme contract: a display name and a way to merge the theme into a settings tree.
    /// </summary>
    public interface ITheme
    {
        string Name { get; }
        void ApplyToDocument(SettingsTree target);
    }
}
