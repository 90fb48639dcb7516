using System;
using System.Windows.Forms;
using BelmeTo;
using WellaVio;

namespace SDOpenAI
{
    // skeleton, filled by issue 6
    public class frmOpenAI : Form
    {
        public frmOpenAI(Setting settings) { throw new NotImplementedException(); }
        public string OpenAI_APIKey { get; set; }
        public string OpenAI_ApiOrganisation { get; set; }
        public bool StreamResults { get; set; }
        public OpenAIApiClient Client { get; set; }
        public void StartProcessWithPrompt(string text) { throw new NotImplementedException(); }
    }
}
