using AForge.Video.DirectShow;

namespace print_helper.util;

public static class VedioUtil
{
    public static List<FilterInfo> GetVideoDevices() => throw new NotImplementedException();

    public static Dictionary<string, string> GetVideoDeviceCapabilitiesMap(string moniker) => throw new NotImplementedException();
}
