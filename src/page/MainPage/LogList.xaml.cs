using System.ComponentModel;
using System.Windows;
using System.Windows.Data;

namespace print_helper.page.MainPage;

/// <summary>
/// The helper's log window: the lines MainPageState.AddLog collects. One static instance lives
/// in MainWindow, so closing only hides it.
/// </summary>
public partial class LogList : Window
{
    public LogList()
    {
        InitializeComponent();
        MainPageState state = MainPageState.GetInstance();
        // AddLog runs on worker threads and adds under a lock on the collection; with the same
        // lock given here the list view takes in those changes on this window's thread.
        BindingOperations.EnableCollectionSynchronization(state.LogLines, state.LogLines);
        DataContext = state;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        Hide();
        e.Cancel = true;
    }
}
