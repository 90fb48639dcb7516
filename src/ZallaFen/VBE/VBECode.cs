using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZallaFen.VBE
{
    public class VBECodeSelection
    {
        public int StartLine { get; set; }
        public int StartColumn { get; set; }
        public int EndLine { get; set; }
        public int EndColumn { get; set; }
        public string Modulename { get; set; }
        public string Code { get; set; }
    }

    public class VBECodePosition
    {
        public int Line { get; set; }
        public int Column { get; set; }
        public string Modulename { get; set; }
    }

    public enum MemberType { mt_Unknown, mt_Function, mt_Sub, mt_PropertyGetter, mt_PropertyLetter, mt_PropertySetter }

    public enum MemberAccessibility { ma_Unknown, ma_Public, ma_Private, ma_Friend }

    public class VBECodeProcedure
    {
        /// <summary>
        /// Groups: 1 accessibility, 2 kind, 3 name; ExtractFunctionSignature reads group 3.
        /// </summary>
        internal static readonly Regex RxDeclaration = new Regex(@"^\s*(?:(Public|Private|Friend)\s+)?(?:Static\s+)?(Function|Sub|Property\s+(?:Get|Let|Set))\s+(\w+)", RegexOptions.IgnoreCase);
        /// <summary>
        /// "End Property" closes Get, Let and Set alike; \b stops names such as "End Subx" from
        /// matching.
        /// </summary>
        private static readonly Regex _rxEnd = new Regex(@"^\s*End\s+(Sub|Function|Property)\b", RegexOptions.IgnoreCase);

        // StartLine/EndLine: 0-based indexes into the module's lines. EndLine stays -1 when codeLine is no
        // declaration (NetOfficeHelpers.GetCode_MemberType also matches e.g. "Exit Function " lines).
        public VBECodeProcedure(string name, NetOffice.VBIDEApi.CodeModule codeModule, string moduleCode, MemberAccessibility accessibility, MemberType type, string codeLine, int lineIndex)
        {
            Name = name;
            Accessibility = accessibility;
            Type = type;
            StartLine = lineIndex;
            EndLine = -1;
            ProcCode = "";
            // Precondition: codeLine is lines[lineIndex] of moduleCode.
            if (!RxDeclaration.IsMatch(codeLine ?? ""))
                return;
            string[] lines = StringUtilities.SplitInLines(moduleCode);
            // VBA procedures cannot nest, so the first End line after the declaration closes it.
            for (int i = lineIndex + 1; i < lines.Length; i++)
            {
                if (_rxEnd.IsMatch(lines[i]))
                {
                    EndLine = i;
                    // Includes the declaration and End lines, always joined with CRLF; e.g.
                    // lineIndex 4 and End at 9 give 6 lines.
                    ProcCode = string.Join("\r\n", lines, lineIndex, i - lineIndex + 1);
                    break;
                }
            }
        }

        public string Name { get; private set; }
        public MemberAccessibility Accessibility { get; private set; }
        public MemberType Type { get; private set; }
        public int StartLine { get; set; }
        public int EndLine { get; private set; }
        public string ProcCode { get; set; }
    }

    public class VBECodeModule
    {
        public VBECodeModule(NetOffice.ExcelApi.Application application, string moduleName)
        {
            Name = moduleName;
            List<VBECodeProcedure> lst = NetOfficeHelpers.GetCode_ListAllMembers(application, moduleName) ?? new List<VBECodeProcedure>();
            // Drops entries with no End line: non-declarations and unterminated procedures.
            Procedures = lst.FindAll(p => p.EndLine >= 0);
        }

        public string Name { get; private set; }
        public List<VBECodeProcedure> Procedures { get; private set; }

        public VBECodeProcedure GetProcedure(string name)
        {
            // Case-insensitive like VBA; Property Get/Let/Set share a name, and the first one
            // found is returned.
            return Procedures.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
