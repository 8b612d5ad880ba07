namespace print_helper.page.MainPage;

public enum Platform
{
    CN, PDD, DD, JD, KS, WPH, XHS, VIDEONO, AKC, DEWU, MTOB, XHSNEW
}

/// <summary>
/// One platform print component as the main window and the component window show it.
/// </summary>
public class PlatformHelper
{
    public string PlatformName { get; set; }
    public string Code { get; set; }
    public Platform Platform { get; set; }
    public string ExePath { get; set; } = "";
    public string LogPath { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public bool AutoBoots { get; set; }
    public bool Running { get; set; }
}
