using System.Windows;

namespace print_helper.page.MainPage;

public class LogList : Window
{
}
