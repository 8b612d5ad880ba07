/*
 * Declares the contract each print backend implements, plus the values passed between backends and
 * connections. PreviewResponse holds parsed preview links and can send them as a PreviewNotify
 * message. BackendResponse collects one task's outcome: it starts as a success and, as failures
 * are appended, turns into a JSON array of failed documents, which GetFailedDocumentMap turns back
 * into a map.
 */
using Newtonsoft.Json.Linq;
using print_helper.component.utils;
using print_helper.util;
using Stylet;

namespace print_helper.component.backend.bases {
    /// <summary>
    /// The implementations differ in how they handle print requests, replies, completion
    /// notices and previews. Code is each backend's unique identifier.
    /// </summary>
    public interface IPrintBackend {

        string Code { get; }
        string Name { get; }

        Task<bool> Start();

        bool IsReady();

        void Stop();

        BackendResponse Print(JToken data, AbstractConnection connection = null);

        void Preview(JToken data, AbstractConnection connection);


        /// <summary>
        /// 首次打印回调
        /// </summary>
        /// <param name="taskID"></param>
        public void handle(string taskID) {
            // nothing to do
        }

        /// <summary>
        /// This is a default interface body, so a backend that does not provide its own version
        /// ignores the call.
        /// </summary>
        public void handleReprint(JToken data) {
            // nothing to do
        }
    }

    public struct PreviewResponse {
        public string TaskID;

        public string Status;

        public JToken[] PreviewUrl;

        /// <summary>
        /// Only TaskID is set, to an empty string; Status and PreviewUrl stay null.
        /// </summary>
        public static PreviewResponse SkipResponse() {
            return new PreviewResponse { 
                TaskID = "",
            };
        }

        /// <summary>
        /// Sends the same PreviewNotify shape, with version 3.0.0, that NorvitoBackend.Preview
        /// builds itself.
        /// </summary>
        public static void ResponsePreview(AbstractConnection connection, PreviewResponse preview) {
            var msg = new Dictionary<string, object> {
                { "cmd", "PreviewNotify" },
                { "taskID", preview.TaskID },
                { "status", preview.Status },
                { "previewUrl", preview.PreviewUrl },
                { "version", "3.0.0" }
            };
            connection.Send(Newtonsoft.Json.JsonConvert.SerializeObject(msg));
        }
    }

    public struct BackendResponse {
        public string TaskID;

        // success/failed
        public bool Success;

        public string Message;

        public int DocumentCount;

        public List<string> previewList;

        public BackendResponse(string taskID, int documentCount) {
            TaskID = taskID;
            DocumentCount = documentCount;
            Success = true;
            Message = "";
            previewList = new List<string>();
        }

        public void AppendPreview(string path) {
            previewList.Add(path);
        }

        /// <summary>
        /// As a struct method, this changes the receiver and also returns a copy of it.
        /// </summary>
        public BackendResponse Fail(string message) {
            this.Success = false;
            this.Message = message;
            return this;
        }

        /// <summary>
        /// The first failure replaces Message with a compact one-element array, and later failures
        /// parse that array and append to it. For example, failures for d1 and then d2 give an
        /// array with two objects, d1 first. Once Success is false, Message must already hold a
        /// JSON array, because JArray.Parse reads it; plain text set by Fail would make the parse
        /// throw.
        /// </summary>
        public void AppendFailResponse(string documentID, string errorMsg) {
            if (Success) {
                Success = false;
                Message = new JArray {
                    new JObject {
                        {"documentID", documentID ?? "" },
                        {"detail", errorMsg ?? "" }
                    }
                }.ToString(Newtonsoft.Json.Formatting.None);
            } else {
                var failedDocuments = JArray.Parse(Message);
                failedDocuments.Add(new JObject {
                    {"documentID", documentID },
                    {"detail", errorMsg }
                });
                Message = failedDocuments.ToString();
            }
        }

        public string PrintLog() {
            return TaskID + (Success ? "=>打印完成" : "=>打印异常: " + Message);
        }

        public Dictionary<string, string> GetFailedDocumentMap() {
            if (Success) {
                return new Dictionary<string, string>();
            }
            // A failed response whose Message is not a JSON array gives an empty map. ToDictionary
            // throws if two entries share a documentID.
            if (!RequestTools.IsValidJArray(Message ?? "")) {
                return new Dictionary<string, string>();
            } else {
                return JArray.Parse(Message).ToDictionary(data => data["documentID"].ToString(), data => data["detail"].ToString());
            }
        }
    }
}
