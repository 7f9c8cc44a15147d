using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CytaVel
{
    /// <summary>
    /// Change notification for the view models the windows bind to.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the value and, when it differs from the old one, raises PropertyChanged with the
        /// caller's property name. Returns whether the value changed.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
