// Stand-in for the Stylet MVVM library (not served here): the collection type view models expose to grids.
using System.Collections.ObjectModel;

namespace Stylet;

public class BindableCollection<T> : ObservableCollection<T>
{
}
