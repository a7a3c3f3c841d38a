/*
 * Describes a loading stage that reports whether loading has finished and can raise
 * property-change notifications.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
namespace MelriLor.Shared
{
    public interface ILoadingStage : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Only a getter is declared; change notification comes through the PropertyChanged event
        /// inherited from INotifyPropertyChanged.
        /// </summary>
        bool IsLoaded { get; }
    }
}
