/*
 * Two public setting fields tagged with the "Editor/Review" preference page attribute.
 */
using Dravidor.Core.Settings;

namespace Dravidor.IDE.Framework.Languages.EditorExtensions
{
    [PreferencePage("Editor/Review")]
    public class ChangeReviewPreferences
    {
        public bool ShowSplitView;

        public YesNoAsk ConfirmAllOnSave;
    }
}
