using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalteLix.Core
{
    /// <summary>Base for everything the views bind to: raises PropertyChanged by name.</summary>
    public abstract class Observable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Raise([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>Stores the value and raises the change; false (and no event) when it is unchanged.</summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            Raise(name);
            return true;
        }
    }
}
