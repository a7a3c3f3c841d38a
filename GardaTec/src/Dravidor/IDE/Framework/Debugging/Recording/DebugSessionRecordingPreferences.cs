/*
 * Holds the session recording preference: the saved-session cleanup threshold, defaulting to five.
 */
using System.ComponentModel;

namespace Dravidor.IDE.Framework.Debugging.Recording
{
    [DisplayName("Debugger\\Session Recording")]
    public class DebugSessionRecordingPreferences
    {
        public int AutoCleanupThreshold = 5;
    }
}
