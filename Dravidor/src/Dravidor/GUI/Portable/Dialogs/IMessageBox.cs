using Dravidor.Core.Settings;

namespace Dravidor.GUI.Portable.Dialogs
{
    /// <summary>Asks the user questions from a control, through the host of its window.</summary>
    public interface IMessageBox
    {
        bool? Ask(string message);
        bool AskYesNo(ref YesNoAsk remembered, string message);
    }
}
