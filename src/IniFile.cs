/*
 * Reads and writes single key=value entries in an INI text file, rereading the whole file on every
 * call so nothing is cached between calls.
 */
using System;


using System.IO;


using System.Text.RegularExpressions;


 

    class IniFile
    {
        private string _filePath;

 

        public IniFile(string filePath)
        {
            _filePath = filePath;
        }

 

        public string ReadValue(string section, string key)
        {
            // A section starts at a line beginning with "[section]" and ends at the next line
            // starting with "[". Lines are not trimmed, so "key = v" or an indented key is not
            // found. For "port=8080" the result is "8080". Null means no such section or key, and
            // a missing file makes ReadAllLines throw.
            string[] lines = File.ReadAllLines(_filePath);
            bool inSection = false;
            foreach (var line in lines)
            {
                if (line.StartsWith("[" + section + "]"))
                {
                    inSection = true;
                }
                else if (line.StartsWith("[") && inSection)
                {
                    break;
                }
                if (inSection)
                {
                    Match match = Regex.Match(line, "^" + Regex.Escape(key) + "=(.*)$");
                    if (match.Success)
                    {
                        return match.Groups[1].Value;
                    }
                }
            }
            return null;
        }

 

        public void WriteValue(string section, string key, string value)
        {
            string[] lines = File.ReadAllLines(_filePath);
            bool inSection = false;
            bool valueWritten = false;
            // sectionEnd ends up as the index after the last line seen in the section, so a new
            // key goes after that section's last line, blank lines included.
            int sectionEnd = -1;
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("[" + section + "]"))
                {
                    inSection = true;
                }
                else if (lines[i].StartsWith("[") && inSection)
                {
                    break;
                }
                if (inSection)
                {
                    sectionEnd = i + 1;
                }
                // Matching on key plus "=" keeps key "a" from matching "ab=1"; only the first
                // matching line is replaced.
                if (inSection && lines[i].StartsWith(key + "="))
                {
                    lines[i] = key + "=" + value;
                    valueWritten = true;
                    break;
                }
            }
            // A value that was not found is added at the end of its section. A section that does
            // not exist is added, with its header, at the end of the file.
            if (!valueWritten)
            {
                List<string> list = new List<string>(lines);
                if (sectionEnd < 0)
                {
                    list.Add("[" + section + "]");
                    sectionEnd = list.Count;
                }
                list.Insert(sectionEnd, key + "=" + value);
                lines = list.ToArray();
            }
            File.WriteAllLines(_filePath, lines);
        }
    }
