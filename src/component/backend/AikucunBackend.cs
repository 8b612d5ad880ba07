using print_helper.component.backend.bases;

namespace print_helper.component.backend;

internal class AikucunBackend : WebsocketBackend
{
    public override string Code => "aikucun";
    public override string Name => "爱库存";

    public AikucunBackend(BackendStateChangeListener stateChangeListener)
        : base("ws://127.0.0.1:0", stateChangeListener)
    {
    }
}
