/*
 * Plain data holder for a cloud print registration: a numeric id plus pid, sid, clientId and
 * clientName strings that default to empty.
 */
using print_helper.util;

namespace print_helper.page.Pojo
{
    public class CloudPrintRegister
    {

        public int id { get; set; }

        public string pid { get; set; } = "";

        public string sid { get; set; } = "";

        public string clientId { get; set; } = "";

        public string clientName { get; set; } = "";

    }
}
