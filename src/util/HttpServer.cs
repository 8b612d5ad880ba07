using System.Configuration;
using System.Net;

namespace print_helper.util;

/// <summary>
/// Serves the preview images NorvitoBackend writes under the program's preview folder on
/// localhost (which http.sys lets a user who is not elevated take, unlike 127.0.0.1); the port
/// comes from the httpServerPort setting.
/// </summary>
public static class HttpServer
{
    /// <summary>
    /// The URL prefix that replaces the program folder in the preview paths; ends with "/".
    /// </summary>
    public static string host = "";

    private static HttpListener listener;

    public static void Init()
    {
        string port = ConfigurationManager.AppSettings["httpServerPort"];
        host = "http://localhost:" + (string.IsNullOrEmpty(port) ? "53529" : port) + "/";
        listener = new HttpListener();
        listener.Prefixes.Add(host);
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() => Serve(context));
            }
        });
    }

    /// <summary>
    /// The paths keep a backslash after "preview" (the folder on Windows, part of the file name
    /// elsewhere), and clients may turn it into "/": both forms are looked up.
    /// </summary>
    private static void Serve(HttpListenerContext context)
    {
        try
        {
            string path = WebUtility.UrlDecode(context.Request.Url.AbsolutePath).TrimStart('/').Replace('\\', '/');
            string file = null;
            if (path.StartsWith("preview/") && !path.Contains(".."))
            {
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                file = new[] { Path.Combine(baseDirectory, path), baseDirectory + "preview\\" + path.Substring("preview/".Length) }
                    .FirstOrDefault(File.Exists);
            }
            if (file == null)
            {
                context.Response.StatusCode = 404;
            }
            else
            {
                byte[] bytes = File.ReadAllBytes(file);
                context.Response.ContentType = "image/jpeg";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }
        catch (Exception e)
        {
            Logger.Log(LogType.FILE, "预览文件读取失败" + e.Message);
            context.Response.StatusCode = 500;
        }
        finally
        {
            context.Response.Close();
        }
    }
}
