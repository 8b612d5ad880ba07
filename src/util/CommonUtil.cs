/*
 * Gathers machine and printer facts for telemetry and signing. InitManagement reads the first
 * disk's serial number, then queries WMI for each printer that PrintServer lists and caches brand,
 * model, driver and driver version in printerMap. GetInfo later merges these cached values with
 * the machine name, a reachable IPv4 address, the version and the current time into a JSON object.
 * InitManagement must run first; otherwise the disk code is empty and the printer fields are left
 * out. The class also builds a time-based MD5 key and maps platform display names to Platform
 * values.
 */
using print_helper;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using print_helper.page.MainPage;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography.X509Certificates;

namespace print_helper.util
{
    public class CommonUtil
    {


        /// <summary>
        /// Empty until InitManagement succeeds; GetInfo sends whatever value is current.
        /// </summary>
        public static string diskSerialNumber = "";
        /// <summary>
        /// Keyed by printer name as PrintServer returns it; written by InitManagement and read by
        /// GetInfo.
        /// </summary>
        public static ConcurrentDictionary<string, PrinterVo> printerMap = new ConcurrentDictionary<string, PrinterVo>();

        public static void InitManagement()
        {
            // One exception ends the whole scan; printers already added stay in the map.
            try
            {
                diskSerialNumber = GetDiskSerialNumber();
                var printList = PrintServer.GetInstance().Printers();
                foreach (var p in printList)
                {
                    // Brand is looked up in Win32_PnPEntity and the other fields in Win32_Printer
                    // and Win32_PrinterConfiguration, each matched by Name; a missing row yields
                    // "".
                    printerMap[p] = new PrinterVo()
                    {
                        Brand = GetSystemProperty("Win32_PnPEntity", p, "Manufacturer"),
                        Model = GetSystemProperty("Win32_Printer", p, "Model"),
                        Driver = GetSystemProperty("Win32_Printer", p, "DriverName"),
                        DriverVersion = GetSystemProperty("Win32_PrinterConfiguration", p, "DriverVersion")
                    };
                }
            }
            catch (Exception e)
            {
                Logger.Log("不支持硬件配置检查" + e.StackTrace);
            }
        }

        public static JToken GetInfo(string printerName)
        {
            return GetInfo(printerName, null);
        }

        /// <summary>
        /// extraData is changed in place and also returned; null gets a new JObject. An exception
        /// part-way keeps the fields written so far.
        /// </summary>
        public static JToken GetInfo(string printerName, JToken extraData)
        {
            if (extraData == null) {
                extraData = new JObject();
            }
            try
            {
                extraData["pc_name"] = Environment.MachineName;
                extraData["pc_ip"] = GetIp();
                extraData["pc_disk_code"] = diskSerialNumber;
                extraData["print_assistant_version"] = Constant.version;
                // A printer that is not in the map leaves the four printer fields out, but the
                // other fields are still written; a null name throws and lands in the catch.
                printerMap.TryGetValue(printerName, out PrinterVo printerVo);
                if (printerVo != null)
                {
                    extraData["printer_brand"] = printerVo.Brand;
                    extraData["printer_model"] = printerVo.Model;
                    extraData["printer_drive"] = printerVo.Driver;
                    extraData["printer_driver_version"] = printerVo.DriverVersion;
                }
                extraData["external_printer_version"] = "1.0";
                // Uses local time, formatted down to seconds.
                extraData["opt_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch (Exception e)
            {
                Logger.Log("获取埋点信息出错" + e.StackTrace);
            }
            return extraData;
        }




        /// <summary>
        /// Returns the first IPv4 address of this host that answers a ping within one second, or
        /// null if none does. Addresses are tried one at a time, so each silent address adds up to
        /// a second.
        /// </summary>
        public static string GetIp()
        {
            var ip = Dns.GetHostAddresses(Dns.GetHostName())
                .FirstOrDefault(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && IsNetworkAvailable(ip));
            return ip?.ToString();
        }

        public static bool IsNetworkAvailable(IPAddress ipAddress)
        {
            try
            {
                using Ping ping = new Ping();
                // Only a PingException maps to false; other exceptions reach the caller.
                return ping.Send(ipAddress, 1000).Status == IPStatus.Success;
            }
            catch (PingException)
            {
                return false;
            }
        }



        /// <summary>
        /// Takes the serial of whichever disk WMI lists first and stops; returns "" with no disks
        /// and null if that disk reports no serial.
        /// </summary>
        public static string GetDiskSerialNumber()
        {
            string deviceId = "";

            ManagementObjectSearcher mosDisks = new ManagementObjectSearcher("Select * From Win32_DiskDrive");
            var disks = mosDisks.Get();
            foreach (ManagementObject mo in disks.Cast<ManagementObject>())
            {
                deviceId = mo.Properties["SerialNumber"].Value as string;
                break;
            }
            return deviceId;
        }

        public static string GetSystemProperty(string tableName, string printerName, string propertyName)
        {
            // Escapes characters for the WQL string literal: a name with a quote, such as P'1,
            // becomes P\'1, and each backslash is doubled.
            string safeName = printerName?.Replace("\\", "\\\\").Replace("'", "\\'");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher($"SELECT * FROM {tableName} where Name = '{safeName}'");
            var results = searcher.Get();
            foreach (ManagementObject mo in results.Cast<ManagementObject>())
            {
                foreach (PropertyData property in mo.Properties)
                {
                    // Names are compared case-sensitively; the first object with a matching
                    // property decides, and a null value gives "".
                    if (propertyName.Equals(property.Name))
                    {
                        return property?.Value?.ToString() ?? string.Empty;
                    }
                }
            }
            return "";
        }

        public static string GetKey()
        {
            DateTime now = DateTime.Now;
            // The date and time parts are added together, not joined, so different times can give
            // the same sum; 12:30 and 13:29 on the same day both add 42 minutes and hours.
            int keyTimePrefix = now.Year + now.Month + now.Day + now.Hour + now.Minute;
            // A server must rebuild the same string, with the same minute sum, SID and version,
            // for the key to match.
            var sign = keyTimePrefix.ToString() + "YOUR_SIGN_SECRET" + PrintServer.GetInstance().GetSID() + Constant.version;
            return Get32LowerMd5(sign);
        }

        /// <summary>
        /// Keeps bytes 4 to 11 of the 16-byte hash, which gives 16 hex characters instead of 32.
        /// </summary>
        public static string Get16UpperMd5(string ConvertString)
        {
            return BitConverter.ToString((new XSystem.Security.Cryptography.MD5CryptoServiceProvider()).ComputeHash(Encoding.Default.GetBytes(ConvertString)), 4, 8).Replace("-", "");
        }
        
        public static string Get16LowerMd5(string ConvertString)
        {
            return Get16UpperMd5(ConvertString).ToLower();
        }

        public static string Get32UpperMd5(string ConvertString)
        {
            return BitConverter.ToString((new XSystem.Security.Cryptography.MD5CryptoServiceProvider()).ComputeHash(Encoding.Default.GetBytes(ConvertString))).Replace("-", "");
        }
        public static string Get32LowerMd5(string ConvertString)
        {
            return Get32UpperMd5(ConvertString).ToLower();
        }

        /// <summary>
        /// Maps Chinese platform display names to Platform values; an unknown or null name falls
        /// back to CN.
        /// </summary>
        public static Platform String2Platform(String platform)
        {
            Platform pp;
            switch (platform)
            {
                case "菜鸟":
                    pp = Platform.CN;
                    break;
                case "拼多多":
                    pp = Platform.PDD;
                    break;
                case "京东":
                    pp = Platform.JD;
                    break;
                case "抖店":
                    pp = Platform.DD;
                    break;
                case "快手":
                    pp = Platform.KS;
                    break;
                case "唯品会":
                    pp = Platform.WPH;
                    break;
                case "小红书":
                    pp = Platform.XHS;
                    break;
                case "腾讯视频号":
                    pp = Platform.VIDEONO;
                    break;
                default:
                    pp = Platform.CN;
                    break;
            }
            return pp;
        }
    }

    /// <summary>
    /// Every field defaults to "", so GetInfo writes empty strings for values that were never set.
    /// </summary>
    public class PrinterVo
    {
        public String Brand { get; set; } = "";
        public String Driver { get; set; } = "";
        public String DriverVersion { get; set; } = "";
        public String Model { get; set; } = "";
    }
}
