/*
 * Print backend that hands each document of a print task to BartenderHelper and collects
 * per-document failures into one response; start, stop and preview do nothing, and the backend
 * always reports ready.
 */
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using print_helper.page.MainPage;
using print_helper.util;
using System;
using System.Threading.Tasks;
using System.Linq;

namespace print_helper;

public class BartenderBackend : IPrintBackend
{
    public BartenderBackend()
    {
    }

    public String Code => "bartender";
    public String Name => "bartender打印";

    public virtual BackendResponse Print(JToken task, AbstractConnection connection = null)
    {
        // taskID, printer and documents must be present. A missing id falls back to "0", and a
        // non-numeric id makes int.Parse throw.
        String taskID = task["taskID"].ToString();
        BackendResponse response = new BackendResponse(taskID, 1);
        string printer = task["printer"].ToString();
        string id = task["id"]?.ToString() ?? "0";
        foreach (var doc in task["documents"].ToList())
        {
            // Only the first entry of each document's contents is printed. A non-empty result from
            // BartenderHelper is treated as error text and recorded under the document's
            // documentID, or an empty ID if it is absent.
            JObject content = (JObject)doc["contents"][0];
            var result = BartenderHelper.Print(int.Parse(id), printer, content);
            if (!string.IsNullOrEmpty(result))
            {
                string documentID = doc["documentID"]?.ToString() ?? string.Empty;
                response.AppendFailResponse(documentID, result);
            }
        }
        return response;
    }

    public bool IsReady()
    {
        return true;
    }

    public Task<bool> Start()
    {
        return Task.FromResult(true);
    }

    public void Stop()
    {
    }

    public void Preview(JToken data, IWebSocketConnection connection)
    {
    }

    public void Preview(JToken data, AbstractConnection connection)
    {
    }
}
