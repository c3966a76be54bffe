/*
 * Base of the row objects that lists bind to: Changed raises PropertyChanged for one property, or
 * for all of them when the name is empty.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AIExplorer.Core;

public abstract class NotifyObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
