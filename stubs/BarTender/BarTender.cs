// Stand-in for the BarTender automation interop (not served here): formats are the *.btw files in <program folder>/bartender, and PrintOut writes the printer and the filled values to <program folder>/bartender-out/<title>-<time>.txt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BarTender
{
    public class Application
    {
        /// <summary>Never throws: a missing or unreadable bartender folder just gives no formats.</summary>
        public Application()
        {
            Formats = new Formats(Path.Combine(AppContext.BaseDirectory, "bartender"));
        }

        public Formats Formats { get; }
    }

    public class Formats
    {
        private readonly List<Format> formats = new List<Format>();

        internal Formats(string folder)
        {
            try
            {
                if (Directory.Exists(folder))
                    formats = Directory.GetFiles(folder, "*.btw").OrderBy(f => f, StringComparer.Ordinal).Select(f => new Format(f)).ToList();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }

        public int Count => formats.Count;

        /// <summary>1-based, as the callers count; the same Format (with its values) each time.</summary>
        public Format GetFormat(int index)
        {
            if (index < 1 || index > formats.Count) throw new ArgumentOutOfRangeException(nameof(index), index, "No format with this number.");
            return formats[index - 1];
        }
    }

    public class PrintSetup
    {
        public string Printer { get; set; }
    }

    public class Format
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        internal Format(string path) { Title = Path.GetFileName(path); }

        /// <summary>The template's file name, e.g. "label.btw".</summary>
        public string Title { get; }

        public PrintSetup PrintSetup { get; } = new PrintSetup();

        public void SetNamedSubStringValue(string name, string value)
        {
            lock (values) values[name] = value;
        }

        /// <summary>Writes the printer and the values to bartender-out beside the program; 0 on success, 1 when the file cannot be written.</summary>
        public int PrintOut(bool showStatusWindow, bool showPrintDialog)
        {
            var text = new StringBuilder();
            text.Append("format=").Append(Title).Append('\n');
            text.Append("printer=").Append(PrintSetup.Printer).Append('\n');
            lock (values)
                foreach (var kv in values) text.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
            try
            {
                string dir = Path.Combine(AppContext.BaseDirectory, "bartender-out");
                Directory.CreateDirectory(dir);
                string stem = Path.GetFileNameWithoutExtension(Title) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
                for (int n = 0; ; n++)
                {
                    string file = Path.Combine(dir, stem + (n == 0 ? "" : "-" + n) + ".txt");
                    try
                    {
                        using var fs = new FileStream(file, FileMode.CreateNew);
                        byte[] bytes = Encoding.UTF8.GetBytes(text.ToString());
                        fs.Write(bytes, 0, bytes.Length);
                        return 0;
                    }
                    catch (IOException) when (File.Exists(file) && n < 1000) { }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return 1;
            }
        }
    }
}
