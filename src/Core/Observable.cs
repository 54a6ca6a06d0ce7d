using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NorneVik.Core
{
    /// <summary>
    /// Value-setter semantics for view models.
    /// </summary>
    public abstract class Observable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Fires after every <see cref="Raise"/>, so a view model that collects
        /// more than one service's state can observe all of it through one event.
        /// </summary>
        public event Action? AnyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // An equal value raises nothing and returns false, so callers can tell whether
            // anything changed.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            Raise(name);
            return true;
        }

        protected void Raise([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            // Runs after PropertyChanged for the same change, every time Raise is called, even for
            // a name with no backing field.
            AnyChanged?.Invoke();
        }
    }
}
