using print_helper.component.backend.bases;

namespace print_helper.component.backend;

internal class CainiaoBackend : WebsocketBackend
{
    public override string Code => "cainiao";
    public override string Name => "菜鸟";

    public CainiaoBackend(BackendStateChangeListener stateChangeListener)
        : base("ws://127.0.0.1:13528", stateChangeListener)
    {
    }
}
