using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZallaFen
{
    // Plain "key=value" lines, split at the first "=". Keys are case-sensitive and keep their
    // order; other lines are kept as they are. SetValue writes the whole file at once.
    public class IniFileHandler
    {
        private string _path = "";
        private readonly List<KeyValuePair<string, string>> _entries = new List<KeyValuePair<string, string>>();

        // A missing file is a new, empty one at that path.
        public void Read(string path)
        {
            _path = path ?? "";
            _entries.Clear();
            if (!File.Exists(_path))
                return;
            foreach (string sLine in File.ReadAllLines(_path, Encoding.UTF8))
            {
                int iPos = sLine.IndexOf('=');
                if (iPos > 0)
                    _entries.Add(new KeyValuePair<string, string>(sLine.Substring(0, iPos), sLine.Substring(iPos + 1)));
                else
                    _entries.Add(new KeyValuePair<string, string>(sLine, null));
            }
        }

        public object GetValue(string key, object defaultValue)
        {
            int i = IndexOf(key);
            return i >= 0 ? _entries[i].Value : defaultValue;
        }

        public void SetValue(string key, object value)
        {
            var kvp = new KeyValuePair<string, string>(key, DataHandler.CString(value));
            int i = IndexOf(key);
            if (i >= 0)
                _entries[i] = kvp;
            else
                _entries.Add(kvp);

            if (!String.IsNullOrEmpty(_path))
            {
                List<string> lstLines = new List<string>();
                foreach (var e in _entries)
                    lstLines.Add(e.Value == null ? e.Key : e.Key + "=" + e.Value);
                File.WriteAllLines(_path, lstLines, Encoding.UTF8);
            }
        }

        private int IndexOf(string key)
        {
            return _entries.FindIndex(e => e.Value != null && e.Key == key);
        }
    }
}
