/*
 * Prints a PDF task without an external component. Print downloads the file from the task's url,
 * renders every page to an image with one of two renderers chosen by the pdfConfig setting, then
 * sends the images to the named printer one page at a time. Any exception along that path is
 * logged and returned as a failed response.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using print_helper.util;

namespace print_helper;

/// <summary>
/// Downloads the task's PDF and prints its pages on the task's printer, in-process. pdfConfig "0"
/// renders the pages with Spire.Pdf, "1" with PDFtoImage (pdfium).
/// </summary>
public class PDFBackend : IPrintBackend
{
    private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    public string Code => "PDF";
    public string Name => "PDF";

    /// <summary>
    /// There is no component to connect to, so the backend reports ready and Start succeeds at
    /// once.
    /// </summary>
    public bool IsReady() => true;

    public Task<bool> Start() => Task.FromResult(true);

    public void Stop()
    {
    }

    /// <summary>
    /// A download, render or print failure comes back as a failed response with its reason.
    /// </summary>
    public BackendResponse Print(JToken data, AbstractConnection connection = null)
    {
        string taskID = data["taskID"]?.ToString() ?? string.Empty;
        BackendResponse response = new BackendResponse(taskID, 1);
        try
        {
            byte[] pdf = Download(data["url"]?.ToString(), data["token"]?.ToString());
            // The setting defaults to "0", so only a stored "1" picks pdfium; any other value uses
            // Spire.
            List<Image> pages = "1".Equals(DBUtil.GetValue("0", "pdfConfig")) ? RenderWithPdfium(pdf) : RenderWithSpire(pdf);
            PrintPages(data["printer"]?.ToString(), taskID, pages);
        }
        catch (Exception e)
        {
            Logger.Log(LogType.FILE, "PDF打印失败: " + e);
            return response.Fail(e.Message);
        }
        return response;
    }

    private static byte[] Download(string url, string token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.TryAddWithoutValidation("token", token);
        }
        // Send is synchronous and bounded by the client's 30-second timeout;
        // EnsureSuccessStatusCode turns a non-2xx reply into an exception that Print catches.
        using var reply = httpClient.Send(request);
        reply.EnsureSuccessStatusCode();
        using var body = new MemoryStream();
        reply.Content.ReadAsStream().CopyTo(body);
        return body.ToArray();
    }

    private static List<Image> RenderWithSpire(byte[] pdf)
    {
        string file = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(file, pdf);
            var document = new Spire.Pdf.PdfDocument();
            document.LoadFromFile(file);
            var pages = new List<Image>();
            for (int i = 0; i < document.Pages.Count; i++)
            {
                pages.Add(document.SaveAsImage(i));
            }
            document.Close();
            return pages;
        }
        finally
        {
            // Spire loads from a file, so the bytes go to a temp file that is removed even when
            // loading or rendering throws.
            File.Delete(file);
        }
    }

    private static List<Image> RenderWithPdfium(byte[] pdf)
    {
        var pages = new List<Image>();
        for (int i = 0; i < PDFtoImage.Conversion.GetPageCount(pdf); i++)
        {
            using var png = new MemoryStream();
            PDFtoImage.Conversion.SavePng(png, pdf, i);
            png.Position = 0;
            using var decoded = new Bitmap(png);
            // A Bitmap read from a stream needs that stream for its whole life; copying it into a
            // new Bitmap lets the stream and the decoded image be disposed at the end of each
            // pass.
            pages.Add(new Bitmap(decoded));
        }
        return pages;
    }

    private static void PrintPages(string printer, string taskID, List<Image> pages)
    {
        int next = 0;
        using var document = new PrintDocument();
        document.PrinterSettings.PrinterName = printer;
        document.DocumentName = taskID;
        document.PrintPage += (sender, e) =>
        {
            e.Graphics.DrawImage(pages[next], e.PageBounds);
            next++;
            // Each PrintPage event draws the next image stretched over the whole page. With 3
            // pages the events draw 0, 1 and 2; after the third, next is 3, so HasMorePages ends
            // the job.
            e.HasMorePages = next < pages.Count;
        };
        document.Print();
        pages.ForEach(page => page.Dispose());
    }

    public void Preview(JToken data, AbstractConnection connection)
    {
    }
}
