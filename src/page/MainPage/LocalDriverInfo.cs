namespace print_helper.page.MainPage;

/// <summary>
/// A drive's used and total space in GB.
/// </summary>
public class LocalDriverInfo
{
    public string used { get; set; }
    public string total { get; set; }
}
