using System.Linq;
using System.Windows;
using Dravidor.IDE.Framework;
using Dravidor.ObjectSystem;
using GardaTec.Dialogs;

namespace Dravidor.IDE.GUI.Tools
{
    [CommandGroup("File", LocalizedName = "_File")]
    public partial class CommonIDECommands : ISystematicCommandTargetWithNewCommands
    {
        /// <summary>
        /// Project item callbacks that preselect the item type chosen last time in the new item
        /// dialog.
        /// </summary>
        class LocalProjectItemWindowCallbacks : ProjectItemCallbacks
        {
            PreferenceStore<CommonIDEPreferences> _Preferences;
            public LocalProjectItemWindowCallbacks(ErrorReporter2 host, PreferenceStore<CommonIDEPreferences> preferences) : base(host) { _Preferences = preferences; }

            public AddNewProjectItemWindow.Item GetInitialSelection(AddNewProjectItemWindow.Item[] items)
            {
                // Matches by exact name; yields null when the stored name is unset or no longer
                // among the offered items, leaving no initial selection.
                return items.FirstOrDefault(e => e.Name == _Preferences.Value.LastUsedNewProjectType);
            }
        }
    }
}
