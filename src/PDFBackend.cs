using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using print_helper.util;

namespace print_helper;

public class PDFBackend : IPrintBackend
{
    public string Code => "PDF";
    public string Name => "PDF";

    public bool IsReady() => true;

    public Task<bool> Start() => Task.FromResult(true);

    public void Stop()
    {
    }

    public BackendResponse Print(JToken data, AbstractConnection connection = null) => throw new NotImplementedException();

    public void Preview(JToken data, AbstractConnection connection)
    {
    }
}
