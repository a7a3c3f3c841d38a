using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dravidor.Core.Tools
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged for the property named by the caller.
    /// </summary>
    public class NotifyPropertyChangedImpl : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
