/*
 * Drives BarTender through its automation object to print label templates. Init creates the
 * application on a background task and caches each template's title in FORMAT_MAP under its index.
 * Print fills a template's named substrings from a JSON object and sends it to the given printer.
 * Print waits until Init's task has created the application, so Init must have been started first.
 */
using BarTender;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using XSystem;

namespace print_helper.util
{
    class BartenderHelper
    {
        /// <summary>
        /// Keys are 1-based template indices, the same index Print passes to GetFormat.
        /// </summary>
        public static readonly ConcurrentDictionary<int, String> FORMAT_MAP = new ConcurrentDictionary<int, string>();
        static BarTender.Application btApp;
        public static void Init()
        {

            Task.Run(() =>
            {
                try
                {
                    btApp = new BarTender.Application();
                    //加载模板列表
                    int iCount = btApp.Formats.Count;
                    // Indices run from 1 to Count inclusive; three templates give keys 1, 2 and 3.
                    for (int i = 1; i <= iCount; i++)
                    {
                        BarTender.Format pFormat = btApp.Formats.GetFormat(i);
                        FORMAT_MAP[i] = pFormat.Title;
                    }
                }
                catch (Exception e)
                {
                    Logger.Log("bartender 初始化失败");
                }
            });
            
           
        }

        public static string Print(int templateIdx, string printer, JObject param)
        {

            // Polls every 200 ms, blocking the calling thread, until Init's background task has
            // assigned btApp.
            while (btApp == null)
            {
                Task.Delay(200).Wait();
            }

            try
            {
                BarTender.Format format = btApp.Formats.GetFormat(templateIdx);
                format.PrintSetup.Printer = printer;
                // Each JSON property sets the named substring of the same name; a failure for one
                // name is swallowed so the others are still set.
                param.Properties().ToList().ForEach(p =>
                {
                    try
                    {
                        format.SetNamedSubStringValue(p.Name, p.Value?.ToString());
                    }
                    catch (Exception e)
                    {
                    }
                });

                int iRet = format.PrintOut(false, false);
                // PrintOut returning 0 means success and yields null; any other code yields a
                // fixed failure text, and an exception yields its message.
                return iRet == 0 ? null : "打印失败";
            }
            catch (Exception e)
            {
                Logger.Log(LogType.FILE, "BarTender Print Error: " + e.StackTrace);
                return e.Message;
            }
        }

        public static void Close()
        {

        }
    }
}
