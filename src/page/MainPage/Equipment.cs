using System.Windows;

namespace print_helper.page.MainPage;

public class Equipment : Window
{
    public void Refresh()
    {
    }
}
