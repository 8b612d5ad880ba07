/*
 * Holds one row of the detection grid: a name, a description and a result. Every setter raises
 * PropertyChanged, even when the value is unchanged, so the grid shows a new Result as soon as
 * DetectButton_Click assigns it.
 */
using System.ComponentModel;

namespace print_helper.page.MainPage;

public class SystemParameter : INotifyPropertyChanged
{
    private string _name;
    private string _description;
    private string _result;

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public string Name
    {
        get { return _name; }
        set
        {
            _name = value;
            OnPropertyChanged(nameof(Name));
        }
    }

    public string Description
    {
        get { return _description; }
        set
        {
            _description = value;
            OnPropertyChanged(nameof(Description));
        }
    }

    public string Result
    {
        get { return _result; }
        set
        {
            _result = value;
            OnPropertyChanged(nameof(Result));
        }
    }
}
