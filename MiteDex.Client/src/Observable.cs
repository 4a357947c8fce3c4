/*
 * Base for bindable objects. Notify raises PropertyChanged with the calling member's name, and
 * Refresh raises it with an empty name, which WPF binding treats as a change to every property.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MiteDex.Client;

/// <summary>Basisklasse für bindbare Objekte; Refresh() meldet alle Eigenschaften als geändert.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Notify([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}
