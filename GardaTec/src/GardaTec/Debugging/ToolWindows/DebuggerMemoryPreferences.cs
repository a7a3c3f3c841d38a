/*
 * Holds the memory-view display options shown on a preference page.
 */
namespace GardaTec.Debugging.ToolWindows
{
    [PreferencePage("Debugger\\Memory")]
    public class DebuggerMemoryPreferences
    {
        public bool ShowCharacterValues = true;

        public int WordSizeInBytes = 1;
    }
}
