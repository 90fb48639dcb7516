using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaFen
{
    public static class StringUtilities
    {
        // Splits on "\r\n", "\n" or "\r".
        public static string[] SplitInLines(this string text)
        {
            if (text == null)
                return new string[0];
            return text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
        }

        // The sentences (split by the delimiter, trimmed, not empty) that occur more than once; each once.
        public static string[] FindRepeatingSentences(this string text, string delimiter)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(delimiter))
                return new string[0];
            return text.Split(new[] { delimiter }, StringSplitOptions.None)
                       .Select(s => s.Trim())
                       .Where(s => s.Length > 0)
                       .GroupBy(s => s)
                       .Where(g => g.Count() > 1)
                       .Select(g => g.Key)
                       .ToArray();
        }

        // Replaces every occurrence of each phrase after its first one, so the text keeps one copy.
        public static string ReplacePhrases(this string text, string[] phrases, string replacement)
        {
            string sRet = text ?? "";
            foreach (string sPhrase in phrases ?? new string[0])
            {
                if (string.IsNullOrEmpty(sPhrase))
                    continue;
                int iFirst = sRet.IndexOf(sPhrase, StringComparison.Ordinal);
                if (iFirst < 0)
                    continue;
                int iRest = iFirst + sPhrase.Length;
                sRet = sRet.Substring(0, iRest) + sRet.Substring(iRest).Replace(sPhrase, replacement);
            }
            return sRet;
        }

        // Removes empty lines; with bWhiteSpaceIsEmpty also lines holding only white space.
        public static string RemoveEmptyLines(this string text, bool bWhiteSpaceIsEmpty)
        {
            IEnumerable<string> lines = SplitInLines(text).Where(s => bWhiteSpaceIsEmpty ? s.Trim().Length > 0 : s.Length > 0);
            return string.Join(Environment.NewLine, lines);
        }

        // Pads on the right to the length; longer text stays as it is.
        public static string Fill(this string text, int length, char c)
        {
            return (text ?? "").PadRight(length, c);
        }
    }
}
