using AForge.Video.DirectShow;

namespace print_helper.util;

public static class VedioUtil
{
    /// <summary>
    /// The video input devices (cameras) on this machine.
    /// </summary>
    public static List<FilterInfo> GetVideoDevices()
    {
        return new FilterInfoCollection(FilterCategory.VideoInputDevice).Cast<FilterInfo>().ToList();
    }

    /// <summary>
    /// The device's capabilities in their order, keyed by their index (which VedioDevice uses to
    /// pick one from VideoCapabilities), shown like "1920x1080 30fps". An unknown or null moniker
    /// gives an empty map.
    /// </summary>
    public static Dictionary<string, string> GetVideoDeviceCapabilitiesMap(string moniker)
    {
        Dictionary<string, string> map = new Dictionary<string, string>();
        if (string.IsNullOrEmpty(moniker) || !GetVideoDevices().Exists(device => device.MonikerString == moniker))
        {
            return map;
        }
        VideoCapabilities[] videoCapabilities = new VideoCaptureDevice(moniker).VideoCapabilities;
        for (int i = 0; i < videoCapabilities.Length; i++)
        {
            map.Add(i.ToString(), videoCapabilities[i].FrameSize.Width + "x" + videoCapabilities[i].FrameSize.Height + " " + videoCapabilities[i].FrameRate + "fps");
        }
        return map;
    }
}
