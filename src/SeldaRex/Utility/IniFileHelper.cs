/*
 * Edits an INI-style text file one key at a time: Write reads all lines, finds the first matching
 * [section] header case-insensitively, ends the section at the next line starting with '[', and
 * replaces or adds the key there before rewriting the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SeldaRex.Utility
{
    class IniFileHelper
    {
        private readonly string _sFilePath;

        public IniFileHelper(string sFilePath)
        {
            _sFilePath = sFilePath;
        }

        // Sets key=value in [section], adding the file, the section or the key where missing.
        public void Write(string sKey, string sValue, string sSection)
        {
            List<string> vLines = File.Exists(_sFilePath) ? File.ReadAllLines(_sFilePath).ToList() : new List<string>();
            int iSection = vLines.FindIndex(l => l.Trim().Equals("[" + sSection + "]", StringComparison.OrdinalIgnoreCase));
            if (iSection < 0)
            {
                vLines.Add("[" + sSection + "]");
                iSection = vLines.Count - 1;
            }

            int iEnd = vLines.FindIndex(iSection + 1, l => l.TrimStart().StartsWith("["));
            if (iEnd < 0)
            {
                iEnd = vLines.Count;
            }

            // Only lines inside the section are searched, by the trimmed text before the first
            // '=', case-insensitively, so in the tests Version=1.0 under [Verify] becomes
            // Version=3.0 while Version=9 under [Other] stays.
            int iKey = vLines.FindIndex(iSection + 1, iEnd - iSection - 1, l => l.Split('=')[0].Trim().Equals(sKey, StringComparison.OrdinalIgnoreCase));
            if (iKey < 0)
            {
                vLines.Insert(iEnd, sKey + "=" + sValue);
            }
            else
            {
                vLines[iKey] = sKey + "=" + sValue;
            }
            File.WriteAllLines(_sFilePath, vLines);
        }
    }
}
