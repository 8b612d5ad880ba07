namespace print_helper.util;

public static class TTSHelper
{
    public static void Speek(string text)
    {
        Logger.Log(text);
    }
}
