using System.Diagnostics;
using System.IO.Ports;

namespace print_helper.Tests;

/// <summary>
/// Two linked serial ports from socat: the program opens Port, the device writes on the other
/// end. Lines given to Feed are written again and again, as a scale sends its weight.
/// </summary>
internal sealed class SerialPair : IDisposable
{
    private static int next;
    public readonly string Port;
    private readonly Process socat;
    private readonly SerialPort device;
    private readonly string terminal;
    private readonly string devicePath;
    private volatile string line;
    private volatile bool running = true;

    public SerialPair()
    {
        string name = $"/tmp/ph-dev-{Environment.ProcessId}-{Interlocked.Increment(ref next)}";
        Port = name + "-app";
        devicePath = name + "-dev";
        socat = Process.Start(new ProcessStartInfo("timeout", $"120 socat -d -d pty,raw,echo=0,link={Port} pty,raw,echo=0,link={devicePath}")
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true
        })!;
        socat.BeginErrorReadLine();
        socat.BeginOutputReadLine();
        TestEnv.WaitUntil(() => File.Exists(Port) && File.Exists(devicePath), 5000, "socat");
        terminal = new FileInfo(Port).ResolveLinkTarget(true)!.FullName;
        device = new SerialPort(devicePath, 9600);
        device.Open();
        Task.Run(() =>
        {
            while (running)
            {
                try
                {
                    if (line != null)
                    {
                        device.Write(line);
                    }
                }
                catch (Exception)
                {
                }
                Thread.Sleep(50);
            }
        });
    }

    public void Feed(string text)
    {
        line = text;
    }

    /// <summary>
    /// Writes the text once, as a scanner sends a code.
    /// </summary>
    public void Write(string text)
    {
        device.Write(text);
    }

    /// <summary>
    /// Whether this process (the program) has Port open.
    /// </summary>
    public bool IsOpenHere()
    {
        return Directory.GetFiles("/proc/self/fd").Any(fd =>
        {
            try
            {
                return new FileInfo(fd).LinkTarget == terminal;
            }
            catch (Exception)
            {
                return false;
            }
        });
    }

    public void Dispose()
    {
        running = false;
        Thread.Sleep(100);
        device.Close();
        socat.Kill(true);
        socat.WaitForExit(2000);
        // A killed socat leaves its links behind.
        File.Delete(Port);
        File.Delete(devicePath);
    }
}
