using System;
using System.Collections.Generic;

namespace ZallaFen.VBE
{
    // skeleton, filled by issue 7
    public class VBECodeProcedureSignature { }

    public class VBEParameter { }

    public class VBECallFunction
    {
        public string FunctionName { get; set; }
    }

    public static class VBECodeAnalyzer
    {
        public static VBECodeProcedureSignature ExtractFunctionSignature(string code) { throw new NotImplementedException(); }
        public static List<VBEParameter> ExtractVariables(string code) { throw new NotImplementedException(); }
        public static List<VBECallFunction> ExtractFunctionCalls(string code, VBECodeProcedureSignature signature, List<VBEParameter> variables) { throw new NotImplementedException(); }
        public static List<string> ExtractComments(string code) { throw new NotImplementedException(); }
    }
}
