/*
 * Reads and writes single values in INI files through the IniParser library. Each call parses the
 * whole file, treating a missing file as empty, and each change writes the whole file back. Calls
 * therefore share no state, and a caller making many changes rereads and rewrites the file each
 * time. Values are stored wrapped in angle brackets and unwrapped when read. WriteValue and
 * GetStringValue, and so GetIntValue, fall back to win.ini in the Windows folder for a null or
 * empty file name; the other methods use the name as given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IniParser;
using IniParser.Model;

namespace DrareNo.Base
{
    public class Ini
    {
        // A missing file reads as empty, as with the profile API; writing creates it.
        private static IniData Read(FileIniDataParser parser, string iniFile)
        {
            return File.Exists(iniFile) ? parser.ReadFile(iniFile) : new IniData();
        }

        //
        // Write value to profile string in INI file
        //
        public static void WriteValue(string iniFile, string section, string key, string value)
        {
            if (string.IsNullOrEmpty(iniFile))
            {
                iniFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "win.ini");
            }
            WritePrivateValue(iniFile, section, key, value);
        }

        //
        // Write value to profile string in private INI file
        //
        public static void WritePrivateValue(string iniFile, string section, string key, string value)
        {
            FileIniDataParser parser = new FileIniDataParser();
            var data = Read(parser, iniFile);
            if (!data.Sections.ContainsSection(section))
            {
                data.Sections.AddSection(section);
            }

            // An existing key is removed before the new one is added, so the new value replaces
            // the old one.
            var d = data.Sections.GetSectionData(section);
            if (d.Keys.ContainsKey(key))
            {
                d.Keys.RemoveKey(key);
            }
            // The value goes in as "<value>": "a b" is stored as "<a b>" and an empty string as
            // "<>". GetPrivateStringValue strips the pair again.
            d.Keys.AddKey(key, $"<{value}>");
            parser.WriteFile(iniFile, data);
        }

        //
        // Get profile string from INI file
        //
        public static string GetStringValue(string iniFile, string section, string key)
        {
            if (string.IsNullOrEmpty(iniFile))
            {
                iniFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "win.ini");
            }
            return GetPrivateStringValue(iniFile, section, key);
        }

        //
        // Get profile string from INI file
        //
        public static string GetPrivateStringValue(string iniFile, string section, string key)
        {
            FileIniDataParser parser = new FileIniDataParser();
            var data = Read(parser, iniFile);

            // A missing section or key yields an empty string, never null.
            string value = string.Empty;
            if (data.Sections.ContainsSection(section))
            {
                var d = data.Sections.GetSectionData(section);
                if (d.Keys.ContainsKey(key))
                {
                    var keyData = d.Keys.GetKeyData(key);
                    value = keyData.Value;
                }
            }
            // Only the text before the first NUL character is kept.
            value = value.Split('\0')[0];
            if (!string.IsNullOrEmpty(value))
            {
                // Exactly one outer pair is stripped: "<a>" gives "a", "<>" gives "", and "<<a>>"
                // gives "<a>". A value without both brackets comes back as it stands.
                if (value.StartsWith("<") && value.EndsWith(">"))
                {
                    value = value.Substring(1, value.Length - 2);
                }
            }
            return value;
        }

        //
        // Get int value from INI file, -1 when missing or not a number
        //
        public static int GetIntValue(string iniFile, string section, string key)
        {
            // A missing key reads as empty and so gives -1. Callers that loop to a count compute
            // -1 + 1 = 0 and run no iterations.
            return int.TryParse(GetStringValue(iniFile, section, key), out var value) ? value : -1;
        }

        //
        // Delete a whole section from INI file
        //
        public static void DeleteSection(string iniFile, string section)
        {
            FileIniDataParser parser = new FileIniDataParser();
            var data = Read(parser, iniFile);
            data.Sections.RemoveSection(section);
            parser.WriteFile(iniFile, data);
        }

        //
        // Delete value from INI file
        //
        public static void DeletePrivateKey(string iniFile, string section, string key)
        {
            FileIniDataParser parser = new FileIniDataParser();
            var data = Read(parser, iniFile);

            if (data.Sections.ContainsSection(section))
            {
                var d = data.Sections.GetSectionData(section);
                if (d.Keys.ContainsKey(key))
                {
                    d.Keys.RemoveKey(key);
                }
            }

            parser.WriteFile(iniFile, data);
        }

        //
        // Get all keys in private INI file 
        //
        public static List<string> GetKeys(string iniFile, string section)
        {
            FileIniDataParser parser = new FileIniDataParser();
            var data = Read(parser, iniFile);

            List<string> list = new List<string>();
            // A missing section gives an empty list.
            if (data.Sections.ContainsSection(section))
            {
                var d = data.Sections.GetSectionData(section);
                foreach (var c in d.Keys)
                {
                    list.Add(c.KeyName);
                }
            }
            return list;
        }
    }
}
