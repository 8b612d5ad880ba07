/*
 * Base for outbound channels: each subclass decides how a reply message reaches its client.
 */
using Fleck;
using print_helper.api;

namespace print_helper.util
{
    public  abstract class AbstractConnection
    {
        public abstract void Send(string message);
    }
}
