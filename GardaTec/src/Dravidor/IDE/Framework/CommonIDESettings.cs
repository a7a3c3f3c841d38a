/*
 * Declares IDE configuration as plain classes whose public fields carry their default values,
 * while attributes tell the settings framework how to group and show them. CommonIDESettings nests
 * the startup, search and build groups, and CommonIDEPreferences sits on its own preference page.
 * LanguageSystemSettings holds the reparse timing and a per-language dictionary, both shown on the
 * Editor page.
 */
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Interfaces;
using System.Collections.Generic;
using System.ComponentModel;
using Dravidor.Core.Text;
using Dravidor.Core.Settings;

namespace Dravidor.IDE.Framework
{
	[DisplayName("Common")]
	public class CommonIDESettings
	{
		/// <summary>
		/// The nested groups are readonly, so each group object stays fixed and only its fields are
		/// changed.
		/// </summary>
		[NestedSettings]
		public readonly IDEStartupProperties Startup = new IDEStartupProperties();
		[NestedSettings]
		public readonly SearchSettings Search = new SearchSettings();
		[NestedSettings]
		public readonly BuildSettings Build = new BuildSettings();
		public int SearchableFileSizeLimit = 100 * 1024 * 1024; //100MB, a.k.a. too big to search in, so the search system should ignore this file
		public int SearchableLineLengthLimit = 10 * 1024;//10K, a.k.a. too wide to search in efficiently, so the search system should ignore this file
	}

	[PreferencePage("Common")]
	public class CommonIDEPreferences
	{
		public int AcceptedEULAVersion;
		/// <summary>
		/// Both strings stay null until something assigns them, so code that reads them must handle
		/// null.
		/// </summary>
		public string NewProjectLocation;
		public string LastUsedNewProjectType;
	}

	public class IDEStartupProperties
	{
		public bool OpenPathsFromClipboard;
	}

	public class SearchSettings
	{
		public int MaximumThreadCount = 4;
		public int MaximumSymbolResultsPerQuery = 10000;
	}

	public class BuildSettings
	{
		public bool ShowOutputWindowWhenBuilding = true;
		public bool ShowErrorsWindowWhenBuildFailed = true;
	}

	[DisplayName("Language System")]
	public class LanguageSystemSettings
	{
		/// <summary>
		/// The constructor is empty, so the field initializers alone set every default.
		/// </summary>
		public LanguageSystemSettings()
		{
		}
		public const string PagePath = "Editor";

		public class PerLanguageSettings
		{
			[NestedSettings]
			public EditingParameters Text = EditingParameters.Default;
			[SettingDisplay("Enable Aggressive Suggestions", "If enabled, will show the suggestion popup whenever a character is typed.")]
			public bool EnableAggressiveSuggestions = true;

			public bool FilterByName = true;
			public bool FilterInaccessible = true;
			public bool ShowNonInheritedFirst = true;
			public bool ShowCompatibleFirst = true;
		}

		public const string DefaultLanguageName = "Other";

		/// <summary>
		/// This page and LanguageSpecific share PagePath and differ only in the number passed after
		/// it, 0 here and 1 below.
		/// </summary>
		[NestedSettings, ObservableSettingsPage(PagePath, 0, CategoryName = "Adaptive Reparsing")]
		public readonly AdaptiveReparseSettings AdaptiveReparse = new AdaptiveReparseSettings();

		[DictionarySettings, ObservableSettingsPage(PagePath, 1)]
		public Dictionary<string, PerLanguageSettings> LanguageSpecific = new Dictionary<string, PerLanguageSettings>() { };
	}

	public class AdaptiveReparseSettings
	{
		/// <summary>
		/// ExtraDelay has no display text and defaults to zero.
		/// </summary>
		public int ExtraDelay;
		/// <summary>
		/// Going by these descriptions, a reparse that took 40 ms gives 40 x 5 = 200 ms, which is
		/// under MinInterval's 500 ms floor.
		/// </summary>
		[SettingDisplay(null, "Specifies how often will the source file be reparsed. The reparse period will be set to (DurationOfLastReparse) x (ParseTimeMultiplier)")]
		public int ParseTimeMultiplier = 5;
		[SettingDisplay("Minimum Interval", "Specifies the minimum reparsing interval (msec). Even if the reparsing is extremely fast, the Coding Assistance Engine will not reparse the sources more often than that.")]
		public int MinInterval = 500;
		[SettingDisplay("Delay After Last Change", "Specifies the minimum time that must elapse since the last file change (i.e. since a character was typed) before doing a background reparse.")]
		public int MinDelayAfterTyping = 200;
	}
}
