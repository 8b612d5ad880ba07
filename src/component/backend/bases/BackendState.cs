namespace print_helper.component.backend.bases;

public enum BackendState
{
    READY,
    UNREADY
}

/// <summary>
/// Raised when a backend connects to (READY) or loses (UNREADY) its print component.
/// </summary>
public delegate void BackendStateChangeListener(IPrintBackend backend, BackendState state);

/// <summary>
/// The ids of one print request. They default to "" so that a request that fails to parse still
/// gives a failed response.
/// </summary>
public struct PrintRequest
{
    public string RequestID = "";
    public string TaskID = "";
    public int DocumentCount;

    public PrintRequest()
    {
    }
}
