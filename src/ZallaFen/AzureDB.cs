using System;

namespace ZallaFen
{
    // skeleton, filled by issue 9
    public static class AzureDB
    {
        public static void WriteLogInformation(string addInName, string version, string companyName, string licenseKey, string info, string appInfo) { throw new NotImplementedException(); }
    }
}
