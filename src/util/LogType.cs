namespace print_helper.util;

/// <summary>
/// Where Logger.Log(LogType, ...) writes: ALL to the main page and the file, MAINPAGE to the main
/// page only, the others to the file only.
/// </summary>
public enum LogType
{
    ALL,
    MAINPAGE,
    FILE,
    ERROR,
    normal
}
