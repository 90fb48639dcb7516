using System.Collections.Generic;

namespace WellaVio
{
    // skeleton, filled by issue 4
    public static class OpenAIHelpers
    {
        public static Dictionary<string, string> Prompts = new Dictionary<string, string>();
    }
}
