/*
 * Drives the page's video commands through the local print server's websocket and checks each
 * reply, matched by its requestID. Every test starts from the same settings in the shared
 * database, changes the one setting that should trigger a refusal, and expects the exact status
 * and message. Settings persist for the whole test process, so a test must not rely on what an
 * earlier test left. Two tests call VedioDeviceManager directly, and the getVideoLocalPath tests
 * check a path stored with DBUtil.insertLocalPath.
 */
using Newtonsoft.Json.Linq;
using print_helper.Bean;
using print_helper.util;
using Xunit;

namespace print_helper.Tests.Video;

/// <summary>
/// The page's video commands on the local server. Recording itself draws with GDI+ (Windows only),
/// so here the commands are checked up to the camera; the refusals come before it.
/// </summary>
public class RecordCommandTests
{
    private const string CameraMoniker = "@device:pnp:virtual-camera-0";

    /// <summary>
    /// Video on, local storage (which needs no authorization) and the virtual camera configured,
    /// and the cameras registered as App.OnStartup registers them.
    /// </summary>
    private static void ConfigureVideo()
    {
        TestEnv.Start();
        VedioDeviceManager.Init();
        // All four keys are written on every call, so whatever an earlier test changed is put back
        // before the next change.
        DBUtil.Set("videoOpen", "true");
        DBUtil.Set("saveType", "2");
        DBUtil.Set("videoDevice", CameraMoniker);
        DBUtil.Set("videoDeviceConfig", "0");
    }

    /// <summary>
    /// Each call opens its own connection and disposes it after the reply. Matching on requestID
    /// skips any other message the server pushes, and Next throws a TimeoutException after 15
    /// seconds.
    /// </summary>
    private static JObject Send(string cmd, string requestID, string watermarkText = "order 1")
    {
        using var page = new PageClient();
        page.Send(new { version = "2.0.0", cmd, requestID, sid = "default", uniqueKey = requestID, watermarkText });
        return page.Next(m => m["requestID"]?.ToString() == requestID);
    }

    private static void AssertRefused(JObject reply, string message)
    {
        // Both the status and the exact message text must match, so changing a server message
        // breaks these tests.
        Assert.Equal("failed", reply["status"]?.ToString());
        Assert.Equal(message, reply["message"]?.ToString());
    }

    [Theory]
    [InlineData("startRecord")]
    [InlineData("stopRecord")]
    [InlineData("setWatermark")]
    public void VideoCommandsAreRefusedWhileVideoIsOff(string cmd)
    {
        ConfigureVideo();
        // This is set after the baseline, so video being off is the only difference, and all three
        // commands must give the same refusal.
        DBUtil.Set("videoOpen", "false");
        AssertRefused(Send(cmd, "video-off-" + cmd), "未开启视频服务");
    }

    [Fact]
    public void StartRecordIsRefusedWithoutStorage()
    {
        ConfigureVideo();
        DBUtil.Set("saveType", "");
        AssertRefused(Send("startRecord", "no-storage"), "请配置视频存储授权信息");
    }

    [Theory]
    [InlineData("0", "baiduCode", "百度云授权失败，请在助手端完成百度云授权")]
    [InlineData("1", "AccessKeyId", "阿里云授权失败，请在助手端完成阿里云授权")]
    [InlineData("3", "FtpUserName", "FTP授权失败，请在助手端完成FTP授权")]
    public void StartRecordIsRefusedWhenStorageIsNotAuthorized(string saveType, string authKey, string message)
    {
        ConfigureVideo();
        DBUtil.Set("saveType", saveType);
        // Only the credential key for the chosen save type is cleared. The save type is part of
        // the requestID, so each case is distinct.
        DBUtil.Set(authKey, "");
        AssertRefused(Send("startRecord", "not-authorized-" + saveType), message);
    }

    [Theory]
    [InlineData("startRecord")]
    [InlineData("stopRecord")]
    [InlineData("setWatermark")]
    public void VideoCommandsAreRefusedWithoutCamera(string cmd)
    {
        ConfigureVideo();
        DBUtil.Set("videoDevice", "");
        AssertRefused(Send(cmd, "no-camera-" + cmd), "设备未连接");
    }

    /// <summary>
    /// A saved camera that is not connected (not among the registered devices).
    /// </summary>
    [Theory]
    [InlineData("startRecord", "设备未配置，请在配置页面配置")]
    [InlineData("stopRecord", "设备未配置，请在配置页面配置")]
    [InlineData("setWatermark", "设备还未开始录制，请先开始")]
    public void VideoCommandsAreRefusedForACameraThatIsNotConnected(string cmd, string message)
    {
        ConfigureVideo();
        // This moniker is saved but is not the configured virtual camera. setWatermark gives a
        // different message from start and stop, as the inline data shows.
        DBUtil.Set("videoDevice", "@device:pnp:unplugged-camera");
        AssertRefused(Send(cmd, "unplugged-" + cmd), message);
    }

    /// <summary>
    /// The camera window's test recording when no camera is selected in the settings.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RecordingWithoutACameraNameFails(bool stop)
    {
        // The message starts empty, so the NotEqual check proves the call wrote its own failure
        // message. The RecordParam carries no camera name.
        var resp = new Dictionary<string, object> { { "message", "" } };
        var recordParam = new RecordParam { RecordType = RecordType.LocalSave };
        if (stop) VedioDeviceManager.StopRecordWithoutCheck(recordParam, ref resp);
        else VedioDeviceManager.StartRecordWithoutCheck(recordParam, ref resp);
        Assert.Equal("failed", resp.GetValueOrDefault("status"));
        Assert.NotEqual("", resp["message"]);
    }

    [Fact]
    public void GetVideoLocalPathReturnsTheStoredPath()
    {
        TestEnv.Start();
        // What VedioDevice stores for the stopRecord request when the upload fails.
        string requestID = "stop-" + Guid.NewGuid();
        string path = Path.Combine(TestEnv.AppData, "videos", requestID + ".mp4");
        DBUtil.insertLocalPath(requestID, path);
        JObject reply = Send("getVideoLocalPath", requestID);
        Assert.Equal("success", reply["status"]?.ToString());
        Assert.Equal(path, reply["data"]?.ToString());
    }

    [Fact]
    public void GetVideoLocalPathFailsForAnUnknownRequest()
    {
        JObject reply = Send("getVideoLocalPath", "stop-never-recorded-" + Guid.NewGuid());
        AssertRefused(reply, "找不到对应的本地存储地址");
        // The failed reply still carries data, as an empty string.
        Assert.Equal("", reply["data"]?.ToString());
    }

    [Fact]
    public void FtpDownloadVideoRefusesARelativeLocalPath()
    {
        using var page = new PageClient();
        // Only the relative localFilePath separates this request from a valid one, so the refusal
        // is expected for that path.
        page.Send(new { version = "2.0.0", cmd = "ftpDownloadVideo", requestID = "ftp-relative", remoteFilePath = "/user/2024-05-01/a.mp4", localFilePath = "videos/a.mp4" });
        AssertRefused(page.Next(m => m["requestID"]?.ToString() == "ftp-relative"), "参数本地地址为非法地址");
    }
}
