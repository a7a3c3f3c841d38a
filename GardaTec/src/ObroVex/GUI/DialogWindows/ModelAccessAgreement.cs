/*
 * Holds agreement text and an error message as plain public fields.
 */
namespace ObroVex.GUI.DialogWindows
{
    public class ModelAccessAgreement
    {
        public string Text;
        public string Error;
    }
}
