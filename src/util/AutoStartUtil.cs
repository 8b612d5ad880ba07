/*
 * Turns starting at Windows logon on or off by writing or removing a "print_helper" value under
 * the machine-wide Run key. Entries under three other names are always removed first, whichever
 * way the flag is set. Any failure, such as lacking rights to HKLM, is only logged.
 */
using Microsoft.Win32;
using System;
using XSystem;

namespace print_helper.util
{
    public class AutoStartUtil
    {
        public static void SetAutoStart(bool autoStart)
        {
            try
            {
                // The registered command is the base directory plus a fixed executable name, so
                // the file must keep that name.
                String path = AppDomain.CurrentDomain.BaseDirectory + "print_helper.exe";
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                if (rk == null)
                {
                    rk = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                }

                // Passing false makes DeleteValue a no-op when the value is absent, so these
                // removals can run on every call.
                rk.DeleteValue("慧策助手", false);
                rk.DeleteValue("慧策打印助手", false);
                rk.DeleteValue("慧策管家", false);

                if (autoStart)
                {
                    rk.SetValue("print_helper", path);
                }
                else
                {
                    rk.DeleteValue("print_helper", false);
                }
                rk.Close();
            }
            catch (Exception e)
            {
                Logger.Log(LogType.FILE, "SetAutoStart error: " + e.StackTrace);
            }
        }
    }
}
