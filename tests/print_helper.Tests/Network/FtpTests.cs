/*
 * Runs pure-ftpd as a class fixture shared by all FTP tests: a virtual user is made with pure-pw,
 * its database built, and the server started and waited for before any test. Each test's
 * constructor then stores the matching address, port and login in DBUtil; remote files live under
 * the fixture's Home folder.
 */
using System.Diagnostics;
using System.Net.Sockets;
using print_helper.api;
using print_helper.util;
using Xunit;

namespace print_helper.Tests.Network;

/// <summary>
/// A pure-ftpd server (Debian package pure-ftpd) on 127.0.0.1:18484 with one virtual user whose
/// home is a folder under the test output; ends with the test class, or by itself after 2 minutes.
/// </summary>
public sealed class FtpServer : IDisposable
{
    public const string Port = "18484";
    public readonly string Home = Path.Combine(TestEnv.AppData, "ftp-home");
    private readonly Process server;

    public FtpServer()
    {
        var folder = Path.Combine(TestEnv.AppData, "ftp");
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(Home);
        // The virtual user is mapped to nobody, who writes into the home.
        File.SetUnixFileMode(Home, (UnixFileMode)0x1ff);
        string passwd = Path.Combine(folder, "passwd"), pdb = Path.Combine(folder, "pure.pdb");
        // Removing a passwd file left by an earlier run lets useradd start from an empty file.
        File.Delete(passwd);
        // The password goes in twice on standard input, for pure-pw's prompt and its confirmation.
        Run("pure-pw", $"useradd tester -u 65534 -g 65534 -d \"{Home}\" -f \"{passwd}\"", "secret\nsecret\n");
        Run("pure-pw", $"mkdb \"{pdb}\" -f \"{passwd}\"", "");
        // Running under timeout ends the server after 120 seconds even if Dispose never runs; -p
        // sets the passive ports used by data connections.
        server = Process.Start(new ProcessStartInfo("timeout", $"120 /usr/sbin/pure-ftpd -S 127.0.0.1,{Port} -l \"puredb:{pdb}\" -E -H -p 18490:18499")
        {
            RedirectStandardOutput = true,
        })!;
        // Polls until a TCP connect to the FTP port succeeds, failing after 10 seconds.
        TestEnv.WaitUntil(() =>
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", int.Parse(Port));
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }, 10000, "pure-ftpd");
    }

    private static void Run(string file, string arguments, string input)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        process.StandardInput.Write(input);
        // Closing standard input ends the tool's input, and reading its output to the end keeps a
        // full pipe from stalling it before the exit check.
        process.StandardInput.Close();
        process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(30000) && process.ExitCode == 0, file + " " + arguments);
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, both timeout and the server it started.
        server.Kill(true);
        server.WaitForExit(5000);
    }
}

public class FtpTests : IClassFixture<FtpServer>
{
    private readonly FtpServer ftp;

    public FtpTests(FtpServer ftp)
    {
        this.ftp = ftp;
        TestEnv.Start();
        DBUtil.Set("FtpAddress", "127.0.0.1");
        DBUtil.Set("FtpPort", FtpServer.Port);
        DBUtil.Set("FtpUserName", "tester");
        DBUtil.Set("FtpPassWord", "secret");
    }

    [Fact]
    public async Task FtpCheckAcceptsTheRightLoginOnly()
    {
        Assert.True(await BaseApi.IsFtpConnectionAvailable("127.0.0.1", FtpServer.Port, "tester", "secret"));
        Assert.False(await BaseApi.IsFtpConnectionAvailable("127.0.0.1", FtpServer.Port, "tester", "wrong"));
    }

    [Fact]
    public async Task FtpUploadPutsTheVideoWhereTheLinkPoints()
    {
        var local = Path.Combine(TestEnv.AppData, "v3.mp4");
        File.WriteAllText(local, "ftp video");
        // The sid folder at the start of the remote name is not kept: the file lands under the
        // user-name folder, then the date folder.
        Assert.Equal("OK", await BaseApi.UploadFtpFile("sid-1/2026-01-01/v3.mp4", local));
        // VedioDevice's link: /{FtpUserName}/{date}/{file name}
        Assert.Equal("ftp video", File.ReadAllText(Path.Combine(ftp.Home, "tester", "2026-01-01", "v3.mp4")));
    }

    [Fact]
    public void FtpDownloadVideoCommandDownloadsTheFileOrFails()
    {
        Directory.CreateDirectory(Path.Combine(ftp.Home, "tester", "2026-01-02"));
        File.WriteAllText(Path.Combine(ftp.Home, "tester", "2026-01-02", "v4.mp4"), "remote video");
        var local = Path.Combine(TestEnv.AppData, "v4-download.mp4");
        using var page = new PageClient();
        // Remote paths start with the user-name folder, matching where the upload puts files under
        // Home.
        page.Send(new { version = "2.0.0", cmd = "ftpDownloadVideo", requestID = "ftp-1", remoteFilePath = "/tester/2026-01-02/v4.mp4", localFilePath = local });
        var reply = page.Next(m => m["requestID"]?.ToString() == "ftp-1");
        // On success the reply's url is the local path written; a missing remote file gives status
        // failed.
        Assert.Equal(local, reply["url"]!.ToString());
        Assert.Equal("remote video", File.ReadAllText(local));
        page.Send(new { version = "2.0.0", cmd = "ftpDownloadVideo", requestID = "ftp-2", remoteFilePath = "/tester/2026-01-02/none.mp4", localFilePath = local + ".2" });
        Assert.Equal("failed", page.Next(m => m["requestID"]?.ToString() == "ftp-2")["status"]!.ToString());
    }
}
