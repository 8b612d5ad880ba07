/*
 * Plain data holder for equipment type, number, name, baud and port, all kept as strings; only
 * port defaults to empty.
 */
using print_helper.util;

namespace print_helper.page.Pojo
{
    public class EquipmentVo
    {
        public string equipment_type { get; set; }

        public string equipment_number { get; set; }

        public string equipment_name { get; set; }

        public string baud_number { get; set; }

        public string port_number { get; set; } = "";
    }
}
