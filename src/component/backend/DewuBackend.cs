using System.Configuration;
using print_helper.component.backend.bases;

namespace print_helper.component.backend;

internal class DewuBackend : WebsocketBackend
{
    public override string Code => "dewu";
    public override string Name => "得物";

    public DewuBackend(BackendStateChangeListener stateChangeListener)
        : base(ConfigurationManager.AppSettings["componentUrl.dewu"] ?? "ws://127.0.0.1:23825", stateChangeListener)
    {
    }
}
