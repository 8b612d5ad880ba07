using print_helper.util;
using Xunit;

namespace print_helper.Tests.Video;

/// <summary>
/// The camera lists the settings and camera windows show; the windows store the chosen index,
/// which VedioDevice uses to pick the capability.
/// </summary>
public class VedioUtilTests
{
    [Fact]
    public void CapabilitiesOfAConnectedCameraAreListedInOrderByIndex()
    {
        string moniker = VedioUtil.GetVideoDevices()[0].MonikerString;
        var map = VedioUtil.GetVideoDeviceCapabilitiesMap(moniker);
        Assert.Equal(new[] { "0", "1", "2" }, map.Keys);
        Assert.Equal(new[] { "640x480 30fps", "1280x720 30fps", "320x240 15fps" }, map.Values);
    }

    [Fact]
    public void AnUnknownCameraHasNoCapabilities()
    {
        Assert.Empty(VedioUtil.GetVideoDeviceCapabilitiesMap("@device:pnp:unplugged-camera"));
    }
}
