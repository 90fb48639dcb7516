using System.Collections.Generic;

namespace WellaVio
{
    // Default prompt texts; a language file may replace them (Setting.Translate "OpenAI_Prompt_...").
    // The code or the request is appended to each text.
    public static class OpenAIHelpers
    {
        public static Dictionary<string, string> Prompts = new Dictionary<string, string>
        {
            { "VBACodeCompletion", "Complete the following VBA code. Answer with the whole code in one vba code block:" },
            { "VBACodeOptimization", "Optimize the following VBA code for speed and readability, keeping what it does. Answer with the whole code in one vba code block:" },
            { "VBACodeAddComments", "Add comments to the following VBA code, changing nothing else. Answer with the whole code in one vba code block:" },
            { "VBACodeCompletionContext", "Use the following VBA code of the project as context for my next request:" },
            { "create_formula_direct", "Create an Excel formula for the following request and answer with the formula only, starting with =: " },
        };
    }
}
