using System;
using System.Collections.Generic;

namespace ZallaFen
{
    // "Key=Value" pairs joined by ParamDelimiter (default "|"). Each pair is split at its first
    // "=", so values may hold "=". The text is parsed on first use and again whenever the
    // delimiter changes (callers set ";" after construction).
    public class ParamString
    {
        private readonly string _text;
        private string _delimiter = "|";
        private Dictionary<string, string> _values;

        public ParamString(string text)
        {
            _text = text ?? "";
        }

        public string String
        {
            get { return _text; }
        }

        public string ParamDelimiter
        {
            get { return _delimiter; }
            set
            {
                _delimiter = string.IsNullOrEmpty(value) ? "|" : value;
                _values = null;
            }
        }

        // null when the key is absent
        public object GetValue(string key)
        {
            if (_values == null)
                Parse();
            string sValue;
            return _values.TryGetValue(key ?? "", out sValue) ? sValue : null;
        }

        private void Parse()
        {
            _values = new Dictionary<string, string>();
            string sLastKey = null;
            foreach (string sPair in _text.Split(new[] { _delimiter }, StringSplitOptions.None))
            {
                int iPos = sPair.IndexOf('=');
                if (iPos > 0)
                {
                    sLastKey = sPair.Substring(0, iPos).Trim();
                    _values[sLastKey] = sPair.Substring(iPos + 1);
                }
                else if (sLastKey != null)
                    _values[sLastKey] += _delimiter + sPair; // a delimiter inside the value
            }
        }
    }
}
