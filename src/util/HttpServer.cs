namespace print_helper.util;

public static class HttpServer
{
    public static string host = "";

    public static void Init()
    {
    }
}
