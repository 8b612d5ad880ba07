/*
 * Prints and previews tasks in-process through NorvitoPrint, with no outside connection. PrintEx
 * reads page size, margins, padding, offset and flags from the task JSON, then prints either all
 * documents as one merged job or each document on its own, recording failures in a
 * BackendResponse. In preview mode it writes output files under a preview folder and records their
 * paths. Preview runs PrintEx in that mode, renders each resulting PDF to JPEG pages, deletes the
 * PDFs and sends a PreviewNotify message with the page URLs over the connection.
 */
using print_helper.component.backend.bases;
using print_helper.util;
using Rubyer;
using XAct;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace print_helper.component.backend.bases {
    /// <summary>
    /// 慧策WMS
    /// </summary>
    internal class NorvitoBackend : IPrintBackend {

        public string Code => "norvito";

        public string Name => "慧策";

        /// <summary>
        /// Printing runs in-process through NorvitoPrint, so there is no connection to wait for.
        /// </summary>
        public bool IsReady() {
            return true;
        }

        public void Preview(JToken task, AbstractConnection connection) {
            // Without a taskID, the current time as text is used as the identifier.
            string taskID = task["taskID"]?.ToString() ?? DateTime.Now.ToString();
            // One PdfDocument is reused for every file and is closed in finally, whatever the
            // outcome.
            Spire.Pdf.PdfDocument doc = new Spire.Pdf.PdfDocument();
            try {
                BackendResponse res = PrintEx(task, connection, true);
                List<string> urls = new List<string>();
                foreach (var path in res.previewList) {
                    int j = 0;
                    bool loaded = false;
                    // j runs from 0 to 10, so each file gets up to 11 load attempts 200 ms apart,
                    // about 2 seconds of waiting before the file is passed over.
                    while (j++ <= 10) {
                        try {
                            doc.LoadFromFile(path);
                            loaded = true;
                            break;
                        } catch (Exception) {
                            Thread.Sleep(200);
                        }
                    }
                    // A file that never loads gives no pages, rather than the previous file's.
                    for (var i = 0; loaded && i < doc.Pages.Count; i++) {
                        // Each page becomes a JPEG named after its source file plus the page
                        // index, for example "<file>_0" and "<file>_1".
                        var trueImagePath = path + "_" + i;
                        using (var image = doc.SaveAsImage(i)) {
                            image.Save(trueImagePath, System.Drawing.Imaging.ImageFormat.Jpeg);
                        }
                        // The URL is the file path with the application base directory replaced by
                        // HttpServer.host, so files under preview\ are addressed through that
                        // host.
                        urls.Add(trueImagePath.Replace(AppDomain.CurrentDomain.BaseDirectory, HttpServer.host));
                    }
                    // The intermediate file is removed whether or not it could be loaded.
                    File.Delete(path);
                }
                var msg = new Dictionary<string, object> {
                    { "cmd", "PreviewNotify" },
                    { "taskID", taskID },
                    // A document that failed to print fails the preview; the pages of the others
                    // are still listed.
                    { "status", res.Success ? "success" : "failed" },
                    { "previewUrl", urls },
                    { "version", "3.0.0" }
                };
                connection.Send(JsonConvert.SerializeObject(msg));
            } catch (Exception e) {
                // On any error the stack trace is logged and the caller gets a failed PreviewNotify.
                Logger.Log(LogType.MAINPAGE, e.StackTrace);
                var msg = new Dictionary<string, object> {
                    { "cmd", "PreviewNotify" },
                    { "taskID", taskID },
                    { "status", "failed" },
                    { "previewUrl", new List<string>() },
                    { "version", "3.0.0" }
                };
                connection.Send(JsonConvert.SerializeObject(msg));
            } finally {
                doc.Close();
            }
        }

        public BackendResponse Print(JToken task, AbstractConnection connection = null) {
            return PrintEx(task, connection);
        }

        // isPreview参数判断是否自动打印
        public BackendResponse PrintEx(JToken task, AbstractConnection connection = null, bool isPreview = false) {
            // printer and documents are required, and a missing one throws. The other numeric and
            // boolean fields go through Convert, which turns a missing token into 0 or false.
            string printer = task["printer"].ToString();
            string taskID = task["taskID"]?.ToString() ?? DateTime.Now.ToString();
            List<JToken> task_documents = task["documents"].ToList();
            // DocumentCount is the number of listed documents, whatever the print outcome.
            BackendResponse response = new BackendResponse(taskID, task_documents.Count);
            short width = Convert.ToInt16(task["width"]);
            short height = Convert.ToInt16(task["height"]);
            NorvitoPrint.PAGE_SETTING pageSetting = new NorvitoPrint.PAGE_SETTING() {
                sWidth = width,
                sHeight = height,
                bLandscape = Convert.ToBoolean(task["landscape"]),
            };
            NorvitoPrint.RECT margin = new NorvitoPrint.RECT() {
                left = Convert.ToInt32(task["marginLeft"]),
                top = Convert.ToInt32(task["marginTop"]),
                right = Convert.ToInt32(task["marginRight"]),
                bottom = Convert.ToInt32(task["marginBottom"])
            };
            NorvitoPrint.RECT padding = new NorvitoPrint.RECT() {
                left = Convert.ToInt32(task["paddingLeft"]),
                top = Convert.ToInt32(task["paddingTop"]),
                right = Convert.ToInt32(task["paddingRight"]),
                bottom = Convert.ToInt32(task["paddingBottom"])
            };
            NorvitoPrint.SIZE offset = new NorvitoPrint.SIZE() {
                cx = Convert.ToInt32(task["offsetLeft"]),
                cy = Convert.ToInt32(task["offsetTop"])
            };
            bool clip = Convert.ToBoolean(task["clip"]);
            bool single = Convert.ToBoolean(task["single"]);
            // 缩略图
            var thumbnailToken = task["thumbnail"];
            // thumbnail is the only field with a non-zero default: 120 when it is absent.
            int thumbnail = thumbnailToken == null ? 120 : Convert.ToInt32(thumbnailToken);
            string taskFolder = null;
            // 需要缩略图时  开启预览模式才会生成文件
            if (isPreview) {
                taskFolder = AppDomain.CurrentDomain.BaseDirectory + "preview\\";
                System.IO.Directory.CreateDirectory(taskFolder);
            }
            bool merge = Convert.ToBoolean(task["merge"]);
            if (merge) {
                // 预览模式 合并输出到单独文件
                string trueOutputFile = isPreview ? taskFolder + Guid.NewGuid().ToString("N") : null;
                NorvitoPrint.PRINT_SETTING printSetting = new NorvitoPrint.PRINT_SETTING() {
                    printerName = printer,
                    documentName = taskID,
                    outputFile = trueOutputFile,
                    pageSetting = pageSetting,
                    margin = margin,
                    padding = padding,
                    offset = offset,
                    clip = clip,
                    singlePage = single,
                    thumbnail = thumbnail
                };
                // The array holds one more slot than there are documents, and the last slot keeps
                // its default fields.
                NorvitoPrint.PRINT_DOC_HTML[] htmlDocuments = new NorvitoPrint.PRINT_DOC_HTML[task_documents.Count + 1];
                int i = 0;
                foreach (var document in task_documents) {
                    List<string> contents = document["contents"].ToList().Map(c => c["encryptedData"].ToString()).ToList();
                    // The first content is the main HTML and the second, when present, the
                    // foreground. A document with no contents throws here.
                    htmlDocuments[i].mainHtml = contents[0];
                    if (contents.Count > 1) {
                        htmlDocuments[i].foregroundHtml = contents[1];
                    }
                    i++;
                }
                if (!NorvitoPrint.PrintDocumentEx2(ref printSetting, htmlDocuments, out string message)) {
                    // A merged job succeeds or fails as a whole, so its failure is recorded under
                    // the taskID rather than under a document ID.
                    response.AppendFailResponse(taskID, message);
                }
                else {
                    // Outside preview, the path added here is null.
                    response.AppendPreview(trueOutputFile);
                }
            }
            else {
                foreach (var document in task_documents) {
                    List<string> contents = document["contents"].ToList().Map(c => c["encryptedData"].ToString()).ToList();
                    contents.Add(string.Empty);
                    string documentID = document["documentID"]?.ToString() ?? string.Empty;

                    // 预览模式 使用单独文件
                    string trueOutputFile = null;
                    if (isPreview) {
                        // Each file gets a name of its own, so no document overwrites another.
                        trueOutputFile = taskFolder + Guid.NewGuid().ToString("N");
                        // 如果使用Bullzip PDF Printer,通过其配置文件指定输出路径
                        if ("Bullzip PDF Printer".Equals(printer) && System.IO.Directory.Exists("C:\\ProgramData\\PDF Writer\\Bullzip PDF Printer")) {
                            // global.ini from the working directory overwrites the printer's copy.
                            // The output path, the page width and height (as resx and resy) and
                            // the orientation are then written into it. Orientation is portrait
                            // only when width < height, so 100x150 gives portrait and 150x150
                            // gives landscape.
                            File.Copy("global.ini", "C:\\ProgramData\\PDF Writer\\Bullzip PDF Printer\\global.ini", true);
                            var iniFile = new IniFile("C:\\\\ProgramData\\\\PDF Writer\\\\Bullzip PDF Printer\\\\global.ini");
                            iniFile.WriteValue("PDF Printer", "Output", trueOutputFile);
                            iniFile.WriteValue("PDF Printer", "resx", pageSetting.sWidth.ToString());
                            iniFile.WriteValue("PDF Printer", "resy", pageSetting.sHeight.ToString());
                            iniFile.WriteValue("PDF Printer", "orientation", pageSetting.sWidth < pageSetting.sHeight ? "portrait" : "landscape");
                        }
                    }
                    // For Bullzip, the output file argument is null because the path is set
                    // through global.ini. trueOutputFile is still recorded below, so Preview looks
                    // for the file at that path.
                    if (!NorvitoPrint.PrintDocumentEx(printer, taskID, "Bullzip PDF Printer".Equals(printer) ? null : trueOutputFile,
                                                          ref pageSetting, ref margin, ref padding, ref offset,
                                                                  clip, single, thumbnail, contents.ToArray(), out string msg)) {
                        // Each failed document adds its own entry, so several failures build up
                        // into one JSON array in Message.
                        response.AppendFailResponse(documentID, msg);
                    }
                    else {
                        response.AppendPreview(trueOutputFile);
                    }
                }
            }
            return response;
        }

        /// <summary>
        /// No setup is needed, so start completes at once with true.
        /// </summary>
        public Task<bool> Start() {
            return Task.FromResult(true);
        }

        /// <summary>
        /// There is nothing to shut down.
        /// </summary>
        public void Stop() {

        }
    }
}
