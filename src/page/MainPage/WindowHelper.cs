namespace print_helper.page.MainPage;

public static class WindowHelper
{
    public static void OpenWindow(PlatformHelper helper)
    {
    }
}
