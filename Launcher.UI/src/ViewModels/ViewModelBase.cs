/*
 * Base for the view models, raising PropertyChanged named after the calling property. SetProperty
 * writes the field and notifies only when the value differs, and its result lets callers
 * re-announce derived properties.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Launcher.UI.ViewModels;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(
        ref T field,
        T value,
        [CallerMemberName] string? propertyName = null)
    {
        // The default equality comparer is used, so reference types such as brushes count as
        // changed whenever a new instance is assigned.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
