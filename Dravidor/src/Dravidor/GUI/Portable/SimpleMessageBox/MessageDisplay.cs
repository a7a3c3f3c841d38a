using System;
using Dravidor.Core.Settings;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Dialogs;

namespace Dravidor.GUI.Portable.SimpleMessageBox
{
    /// <summary>
    /// Shows messages and questions in an AdvancedMessageBox over the host's active window, and
    /// reports exceptions with their details.
    /// </summary>
    public class MessageDisplay
    {
        readonly AppHost _host;

        public MessageDisplay(AppHost host) => _host = host;

        static string Caption(CommonMessageBoxImageType type) => type == CommonMessageBoxImageType.None ? "" : type.ToString();

        ItemState ShowBox(string message, CommonMessageBoxImageType type, string checkBoxText, ref bool isChecked, params ItemState[] buttons)
            => AdvancedMessageBox.Show(_host, message, _host.Title ?? _host.AppName ?? Caption(type), type, checkBoxText, ref isChecked, buttons);

        /// <summary>A message with an OK button.</summary>
        public void ShowMessage(string message, CommonMessageBoxImageType type)
        {
            bool unused = false;
            ShowBox(message, type, null, ref unused, ItemState.Pending);
        }

        /// <summary>A message the user accepts or declines: Yes/No for a question, OK/Cancel otherwise. True when accepted.</summary>
        public bool Show(string message, CommonMessageBoxImageType type)
        {
            bool unused = false;
            var result = type == CommonMessageBoxImageType.Question
                ? ShowBox(message, type, null, ref unused, ItemState.Expired, ItemState.Stale)
                : ShowBox(message, type, null, ref unused, ItemState.Pending, ItemState.Loading);
            return result == ItemState.Expired || result == ItemState.Pending;
        }

        /// <summary>Yes, No or Cancel: true, false or null.</summary>
        public bool? Ask(string message, CommonMessageBoxImageType type)
        {
            bool unused = false;
            switch (ShowBox(message, type, null, ref unused, ItemState.Expired, ItemState.Stale, ItemState.Loading))
            {
                case ItemState.Expired:
                    return true;
                case ItemState.Stale:
                    return false;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Answers from <paramref name="remembered"/> when the user chose not to be asked again;
        /// otherwise asks, and remembers the answer when the user ticks "do not show again".
        /// </summary>
        public bool AskYesNo(ref YesNoAsk remembered, string message)
        {
            if (remembered == YesNoAsk.Yes)
                return true;
            if (remembered == YesNoAsk.No)
                return false;
            bool dontAsk = false;
            bool yes = ShowBox(message, CommonMessageBoxImageType.Question, AdvancedMessageBox.DoNotShowAgainText, ref dontAsk, ItemState.Expired, ItemState.Stale) == ItemState.Expired;
            if (dontAsk)
                remembered = yes ? YesNoAsk.Yes : YesNoAsk.No;
            return yes;
        }

        /// <summary>Shows the innermost message of the exception, with the whole chain behind a details link.</summary>
        public void ReportException(Exception exception)
        {
            var box = new AdvancedMessageBox(_host, StatusReport.GetInnermostException(exception)?.Message, _host.Title ?? _host.AppName, CommonMessageBoxImageType.Error, null, ItemState.Pending);
            box.SetDetailProvider("Show details", () => StatusReport.FormatExceptionChain(exception, null));
            _host.ShowWindowModal(box);
        }

        /// <summary>Reports an exception from a user action; a cancelled action is not an error.</summary>
        public void ProcessException(Exception exception)
        {
            if (exception is OperationCanceledException)
                return;
            ReportException(exception);
        }
    }
}
