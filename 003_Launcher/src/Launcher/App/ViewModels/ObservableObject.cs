/*
 * Base class for bindable objects. Set stores a value into a backing field and notifies with the
 * calling property's name, and Raise sends the notification alone, for example for a computed
 * property.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Launcher.App.ViewModels;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values return false without raising the event, so callers can skip dependent
        // updates.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    protected void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
