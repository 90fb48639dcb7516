using System;
using System.Collections.Generic;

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

    // skeleton, filled by issue 7
    public class VBECodeProcedure
    {
        public VBECodeProcedure(string name, NetOffice.VBIDEApi.CodeModule codeModule, string moduleCode, MemberAccessibility accessibility, MemberType type, string codeLine, int lineIndex) { throw new NotImplementedException(); }
        public int StartLine { get; set; }
        public string ProcCode { get; set; }
    }

    public class VBECodeModule
    {
        public VBECodeModule(NetOffice.ExcelApi.Application application, string moduleName) { throw new NotImplementedException(); }
        public VBECodeProcedure GetProcedure(string name) { throw new NotImplementedException(); }
    }
}
