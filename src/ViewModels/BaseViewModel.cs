using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace XmlSigner.ViewModels;

/// <summary>
/// Zajednička osnova ViewModela: obavijest o promjeni svojstva (INotifyPropertyChanged).
/// </summary>
public abstract class BaseViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string? propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Postavlja polje i javlja promjenu; vraća false (bez obavijesti) ako je vrijednost ista.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
