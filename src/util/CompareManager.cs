namespace print_helper.util;

public static class CompareManager
{
    public static void AddCompareTask(PrintServer.PrintTaskData task)
    {
    }

    public static void compareTask(string scannedCode)
    {
    }
}
