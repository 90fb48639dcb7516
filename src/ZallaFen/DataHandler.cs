using System;
using System.Globalization;

namespace ZallaFen
{
    // Conversions of loosely typed values (ini entries, cells, data rows). Null, DBNull or text
    // that does not parse gives "", false, 0 or DateTime.MinValue.
    public static class DataHandler
    {
        public static string CString(object value)
        {
            return Convert.ToString(value) ?? "";
        }

        // Accepts bool, "True"/"False" in any case and "1"/"0".
        public static bool CBoolean(object value)
        {
            if (value is bool)
                return (bool)value;
            string s = CString(value).Trim();
            bool bRet;
            if (bool.TryParse(s, out bRet))
                return bRet;
            return s == "1";
        }

        public static int CInt(object value)
        {
            try
            {
                if (value is int)
                    return (int)value;
                string s = CString(value).Trim();
                int iRet;
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out iRet))
                    return iRet;
                double dRet;
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out dRet))
                    return Convert.ToInt32(dRet);
            }
            catch (Exception) { }
            return 0;
        }

        // Parses what DateTime.ToShortDateString() writes in the current culture.
        public static DateTime CDate(object value)
        {
            if (value is DateTime)
                return (DateTime)value;
            DateTime dteRet;
            if (DateTime.TryParse(CString(value).Trim(), CultureInfo.CurrentCulture, DateTimeStyles.None, out dteRet))
                return dteRet;
            return DateTime.MinValue;
        }
    }
}
