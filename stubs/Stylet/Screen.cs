// Stand-in for the Stylet MVVM library (not served here): a view model base that tells bindings about changes.
using System.ComponentModel;

namespace Stylet;

public class Screen : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>Meant to run the first time the screen is shown; nothing here calls it.</summary>
    protected virtual void OnInitialActivate()
    {
    }

    /// <summary>Tells bindings that every property may have changed (an empty property name).</summary>
    public void Refresh()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
