namespace print_helper.page.MainPage;

public static class VedioDelegate
{
    /// <summary>
    /// The width of the recording preview window (ChildWindow is as wide).
    /// </summary>
    public const double VIDEO_REC_WIDTH = 640;
}
