using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace ZallaFen.VBE
{
    public class VBECodeProcedureSignature
    {
        public string Name { get; set; }
        public List<VBEParameter> Parameters { get; } = new List<VBEParameter>();
    }

    public class VBEParameter
    {
        public string Name { get; set; }
    }

    public class VBECallFunction
    {
        public string FunctionName { get; set; }
    }

    public static class VBECodeAnalyzer
    {
        /// <summary>
        /// Names never reported as calls; compared case-insensitively like VBA.
        /// </summary>
        private static readonly HashSet<string> _keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Dim", "If", "Then", "Else", "ElseIf", "End", "For", "To", "Step", "Next", "Each", "In", "Do", "Loop", "While", "Until", "Wend",
            "With", "Set", "Let", "Call", "Exit", "Sub", "Function", "Property", "Select", "Case", "Return", "GoTo", "On", "Error",
            "Resume", "New", "Nothing", "True", "False", "And", "Or", "Not", "Xor", "Like", "Is", "Mod", "ByVal", "ByRef", "As", "Optional",
            "Static", "Const", "ReDim", "Preserve", "Erase", "Public", "Private", "Friend", "RaiseEvent", "Stop",
            "Debug", "MsgBox", "InputBox", "Len", "Left", "Right", "Mid", "Trim", "CStr", "CInt", "CLng", "CDbl", "CDate", "CBool",
            "Val", "Format", "Now", "Date", "UBound", "LBound", "Array", "Split", "Join", "Replace", "InStr", "LCase", "UCase",
            "IsEmpty", "IsNull", "IsNumeric", "Abs", "Int", "Round", "Range", "Cells", "Application", "Worksheets", "Sheets",
            "ActiveSheet", "ActiveWorkbook", "ThisWorkbook", "Me" };
        private static readonly Regex _rxIdent = new Regex(@"^[A-Za-z]\w*");
        /// <summary>
        /// Rem only as a whole word, so "Remark = 1" stays code.
        /// </summary>
        private static readonly Regex _rxRem = new Regex(@"^Rem(\s|$)", RegexOptions.IgnoreCase);

        // The code of one line with string contents and the comment cut away; comment gets the comment text or null.
        private static string CodePart(string line, out string comment)
        {
            StringBuilder sb = new StringBuilder();
            bool bInString = false, bStatementStart = true;
            comment = null;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // A doubled quote toggles twice, keeping bInString true. The quotes stay, the
                // contents go: x = "a'b" becomes x = "".
                if (c == '"')
                    bInString = !bInString;
                else if (bInString)
                    continue;
                else if (c == '\'' || (bStatementStart && _rxRem.IsMatch(line.Substring(i))))
                {
                    // For Rem the comment starts after its three letters.
                    comment = line.Substring(c == '\'' ? i + 1 : i + 3).Trim();
                    break;
                }
                // Rem counts only at the start of a statement: at line start or after ":".
                // Whitespace leaves the state unchanged.
                if (!char.IsWhiteSpace(c))
                    bStatementStart = c == ':';
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static List<string> CodeLines(string code)
        {
            List<string> lst = new List<string>();
            string sComment;
            // Lines continued with " _" are first joined into one, so a declaration spread over
            // lines parses as one line.
            foreach (string line in StringUtilities.SplitInLines(Regex.Replace(code ?? "", @" _[ \t]*\r?\n", " ")))
                lst.Add(CodePart(line, out sComment));
            return lst;
        }

        // Splits at commas outside brackets.
        private static List<string> SplitList(string s)
        {
            List<string> lst = new List<string>();
            int iDepth = 0, iStart = 0;
            // i == s.Length flushes the last item; "a(1, 2), b" gives "a(1, 2)" and "b". An empty
            // s gives one empty item, which ParseDeclaration turns to null.
            for (int i = 0; i <= s.Length; i++)
            {
                if (i == s.Length || (s[i] == ',' && iDepth == 0))
                {
                    lst.Add(s.Substring(iStart, i - iStart).Trim());
                    iStart = i + 1;
                }
                else if (s[i] == '(') iDepth++;
                else if (s[i] == ')') iDepth--;
            }
            return lst;
        }

        // "[Optional] [ByVal|ByRef] [ParamArray] name[()] [As [New] Type] [= default]" -> parameter
        private static VBEParameter ParseDeclaration(string item)
        {
            // Prefix keywords in any order. The name is the first identifier: "arr() As Long"
            // gives "arr".
            string s = Regex.Replace(item, @"^((Optional|ByVal|ByRef|ParamArray|WithEvents)\s+)+", "", RegexOptions.IgnoreCase);
            Match mName = _rxIdent.Match(s);
            return mName.Success ? new VBEParameter { Name = mName.Value } : null;
        }

        public static VBECodeProcedureSignature ExtractFunctionSignature(string code)
        {
            foreach (string line in CodeLines(code))
            {
                Match m = VBECodeProcedure.RxDeclaration.Match(line);
                if (!m.Success)
                    continue;
                VBECodeProcedureSignature sig = new VBECodeProcedureSignature { Name = m.Groups[3].Value };
                // The bracket search starts after the name, so a declaration without brackets has
                // no parameters. iDepth skips nested brackets like "a()".
                int iOpen = line.IndexOf('(', m.Index + m.Length), iDepth = 0;
                for (int i = iOpen; iOpen >= 0 && i < line.Length; i++)
                {
                    iDepth += line[i] == '(' ? 1 : line[i] == ')' ? -1 : 0;
                    if (iDepth == 0)
                    {
                        foreach (string item in SplitList(line.Substring(iOpen + 1, i - iOpen - 1)))
                        {
                            VBEParameter p = ParseDeclaration(item);
                            if (p != null)
                                sig.Parameters.Add(p);
                        }
                        break;
                    }
                }
                // Only the first declaration in code is used; an unbalanced parameter list still
                // returns the name with no parameters.
                return sig;
            }
            // null when code has no declaration.
            return null;
        }

        public static List<VBEParameter> ExtractVariables(string code)
        {
            List<VBEParameter> lst = new List<VBEParameter>();
            VBECodeProcedureSignature sig = ExtractFunctionSignature(code);
            if (sig != null)
                lst.AddRange(sig.Parameters);
            foreach (string line in CodeLines(code))
            {
                if (VBECodeProcedure.RxDeclaration.IsMatch(line))
                    continue;
                // Split at statement colons but not at ":=" named arguments.
                foreach (string stmt in Regex.Split(line, @":(?!=)"))
                {
                    // Also Const, so "Const X = 5" yields X; any prefix Public/Private/Global is
                    // allowed.
                    Match m = Regex.Match(stmt, @"^\s*(?:(?:Public|Private|Global)\s+)?(?:Dim|Static|Const|ReDim(?:\s+Preserve)?)\s+(.*)$", RegexOptions.IgnoreCase);
                    if (!m.Success)
                        continue;
                    foreach (string item in SplitList(m.Groups[1].Value))
                    {
                        VBEParameter p = ParseDeclaration(item);
                        // The first entry of a name wins, so parameters come before locals of the
                        // same name.
                        if (p != null && !lst.Exists(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase)))
                            lst.Add(p);
                    }
                }
            }
            return lst;
        }

        // Procedures called as a statement (with or without Call, with or without brackets) or with brackets in an
        // expression; member calls (obj.Method), keywords, built-ins, the own name and variables are left out.
        public static List<VBECallFunction> ExtractFunctionCalls(string code, VBECodeProcedureSignature signature, List<VBEParameter> variables)
        {
            // A copy, so _keywords stays unchanged.
            HashSet<string> skip = new HashSet<string>(_keywords, StringComparer.OrdinalIgnoreCase);
            if (signature != null)
            {
                skip.Add(signature.Name);
                signature.Parameters.ForEach(p => skip.Add(p.Name));
            }
            (variables ?? new List<VBEParameter>()).ForEach(p => skip.Add(p.Name));
            List<VBECallFunction> lst = new List<VBECallFunction>();
            HashSet<string> found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // found removes repeats; results keep the order of first appearance.
            Action<string> add = s => { if (!skip.Contains(s) && found.Add(s)) lst.Add(new VBECallFunction { FunctionName = s }); };

            foreach (string line in CodeLines(code))
            {
                // a line label ("Fehler:") is no call
                string sLine = Regex.Replace(line, @"^\s*[A-Za-z]\w*:(?!=)", "");
                // Splitting at Then/Else also splits single-line Ifs: "If x Then DoIt" yields the
                // statement "DoIt".
                foreach (string part in Regex.Split(sLine, @":(?!=)|\bThen\b|\bElse\b", RegexOptions.IgnoreCase))
                {
                    string stmt = Regex.Replace(part.Trim(), @"^(Call|Set|Let)\s+", "", RegexOptions.IgnoreCase);
                    // The assignment target is cut off, so only the right side is scanned: "x(1) =
                    // Foo(2)" leaves " Foo(2)".
                    Match mAssign = Regex.Match(stmt, @"^[\w.]+\s*(\(.*?\))?\s*=");
                    if (mAssign.Success)
                        stmt = stmt.Substring(mAssign.Length);
                    else
                    {
                        // A first word followed by space, bracket or line end is a statement call:
                        // "DoIt 1, 2" finds DoIt. Keywords such as "If" drop out through skip.
                        Match mStmt = Regex.Match(stmt, @"^([A-Za-z]\w*)(?=\s|\(|$)");
                        if (mStmt.Success)
                            add(mStmt.Groups[1].Value);
                    }
                    // The lookbehind rejects names right after a word character, dot, $ or #, so
                    // the tail of an identifier and obj.Method( are not taken.
                    foreach (Match m in Regex.Matches(stmt, @"(?<![\w.$#])([A-Za-z]\w*)\s*\("))
                        add(m.Groups[1].Value);
                }
            }
            return lst;
        }

        public static List<string> ExtractComments(string code)
        {
            List<string> lst = new List<string>();
            // Unlike CodeLines, continued lines are not joined here.
            foreach (string line in StringUtilities.SplitInLines(code))
            {
                string sComment;
                CodePart(line, out sComment);
                if (!string.IsNullOrEmpty(sComment))
                    lst.Add(sComment);
            }
            return lst;
        }
    }
}
