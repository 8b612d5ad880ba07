/*
 * Passes tasks through unchanged as a single request and records no failed documents, so all
 * checking happens in Validate. Validate first requires an installed PDF-type printer when preview
 * is requested. It then requires positive width and height, at least one document, at least one
 * content per document and non-empty encryptedData in every content. It returns false with a
 * message at the first failed check.
 */
using Newtonsoft.Json.Linq;
using print_helper.util;
using print_helper.component.backend.bases;

namespace print_helper.component.adapter.v2
{
    //具体的汇策适配器
    internal class NorvitoAdapter : IPrintAdapter
    {
        /// <summary>
        /// No envelope and no splitting: the task itself is the only request.
        /// </summary>
        public List<JToken> BuildPrintRequest(JToken data, JToken request, string platform)
        {
            return new List<JToken> { data};
        }

        public void HandleFailedDocument(BackendResponse backendResponse, JToken data, JToken request, string platform)
        {
            //do nothing
        }
        /// <summary>
        /// Returns the first installed printer that matches, or null when none matches or the
        /// printer list cannot be read.
        /// </summary>
        private static string FindVirtualPdfPrinter()
        {
            try
            {
                var printers = System.Drawing.Printing.PrinterSettings.InstalledPrinters;

                foreach (string printer in printers)
                {
                    // The EndsWith match is case-sensitive, so a name ending in "pdf" does not
                    // count unless it equals the one exact name checked here.
                    if (printer.EndsWith("PDF") || "Bullzip PDF Printer".Equals(printer))
                    {
                        return printer;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(e.InnerException?.ToString() ?? e.ToString());
            }

            return null;
        }

        public bool Validate(JToken task, JToken request, out string message)
        {
            message = string.Empty;
            var preview = Convert.ToBoolean(task?["preview"]);

            // The printer check runs only for preview and comes before every other check, so its
            // message takes priority.
            if (preview && string.IsNullOrEmpty(FindVirtualPdfPrinter()))
            {
                //预览并且没有安装pdf打印机直接报错
                message = "您的系统还未安装虚拟打印机，请在慧策管家中安装虚拟打印机";
                return false;
            }
            try
            {
                // A missing value converts to 0 and fails the positive check. A non-numeric value,
                // a value above 32767 or a null task throws and is caught with the same message.
                var width = Convert.ToInt16(task["width"]);
                var height = Convert.ToInt16(task["height"]);
                if (width <= 0 || height <= 0)
                {
                    message = "invalid width/height";
                    return false;
                }
            }
            catch (Exception)
            {
                message = "invalid width/height";
                return false;
            }

            // Documents are checked in order, and validation stops at the first document or
            // content that fails.
            var documents = task["documents"]?.ToList();
            if (documents == null || documents.Count <= 0)
            {
                message = "no documents node";
                return false;
            }

            foreach (var document in documents!)
            {
                var contents = document["contents"]?.ToList();
                if (contents == null || contents.Count <= 0)
                {
                    message = "no contents node";
                    return false;
                }

                foreach (var content in contents)
                {
                    // A content whose encryptedData is missing or an empty string fails the whole
                    // task.
                    var encryptedData = content["encryptedData"]?.ToString();
                    if (string.IsNullOrEmpty(encryptedData))
                    {
                        message = "no encryptedData node";
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
