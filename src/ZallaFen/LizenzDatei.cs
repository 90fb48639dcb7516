using System;
using System.IO;
using System.Linq;

namespace ZallaFen
{
    // Reads the licence file line by line.
    public class LizenzDatei
    {
        // The n-th line (1-based), "" when absent.
        public string ReadLine(string file, int n)
        {
            try
            {
                if (n < 1 || !File.Exists(file))
                    return "";
                return File.ReadLines(file).Skip(n - 1).FirstOrDefault() ?? "";
            }
            catch (Exception) { return ""; }
        }
    }
}
