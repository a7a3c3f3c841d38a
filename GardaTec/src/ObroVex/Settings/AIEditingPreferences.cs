/*
 * Preference fields for the AI editor, shown on the "Editor\AI" page. Fields with initializers
 * start enabled, or at a discovery depth of 2; every other field starts at its type's default
 * value, so strings start null and the remaining flags off.
 */
using DravidorDevTools.Parsing.SemanticOutline;

namespace ObroVex.Settings
{
	[PreferencePage("Editor\\AI")]
	public class AIEditingPreferences
	{
		public string NormalEditingTemplate;
		public string DebugAssistanceTemplate;
		public string ContextDiscoveryTemplate;
		public string PromptExpansionTemplate;

		public bool OneShotMode;
		public bool ShowNewEditAnnotations = true;
		public bool CloseWhenAcceptedChanges;
		public string EditExportDirectory;
		public string PreferredErrorSource;

		public bool CollectDeterministicReferences = true;
		public int DeterministicReferenceDiscoveryDepth = 2;
		public bool QuoteFullFilesForEditing;
		public bool QuoteFullFilesForDebugging;

		[NestedSettings]
		public FullQuotingModeParameters PrimaryScopeParameters;

		public bool ShowScopePopupWhenStartingSession = true;
		public bool ShowFirstUseHint = true;
		public bool ShowFirstUseHintForErrorFixing = true;
		public bool SkipWellKnownFiles = true;
	}
}
