using System;

namespace WellaVio
{
    // skeleton, filled by issue 3
    public class WellaVio
    {
        public const string _addinName = "WellaVio";
        public const string _progId = "WellaVio.Connect";
        public const string _addinRegistryKey = "Software\\WellaVio\\";
        public const string _iniFile = "WellaVio";
        public const string _winIniFile = "WellaVio_WinPos";
        public const string _logFile = "WellaVio_Log";
        public const string _progIdControlHost = "WellaVio.UserControlHost";
        public const string _openAIVBAFileName1 = "OpenAI.bas";
        public const string _openAIVBAFileName2 = "clsOpenAIRequest.cls";
        public const string _openAIVBAFileName3 = "clsOpenAIMessage.cls";
        public const string _DisclaimerFileName = "Disclaimer.txt";

        public static string ReadTextFileFromRessource(string name) { throw new NotImplementedException(); }
    }
}
