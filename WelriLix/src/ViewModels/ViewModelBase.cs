/*
 * Base for view models: SetProperty stores a value and raises PropertyChanged with the caller's
 * property name, but only when the default equality comparer sees a change, returning whether it
 * did.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelriLix.ViewModels;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
