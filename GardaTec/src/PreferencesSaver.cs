/*
 * Loads the AI editing preference store once and saves it when changed.
 */
using ObroVex.Settings;

public class PreferencesSaver
{
	public readonly PreferenceStore<AIEditingPreferences> store;

	public PreferencesSaver(IPreferencesEngine engine)
	{
		store = ((PreferenceProvider)engine).GetPreferences<AIEditingPreferences>();
	}

	public void SaveIfDirty()
	{
		store.TrySaveIfDirty();
	}
}
