/*
 * Holds one flag, ShowEvaluationModels, for the attribute's preference page.
 */
namespace ObroVex.GUI.DialogWindows
{
    [PreferencePage("Language Models\\Evaluation")]
    public class SemanticOutlinePreferences
    {
        public bool ShowEvaluationModels;
    }
}
