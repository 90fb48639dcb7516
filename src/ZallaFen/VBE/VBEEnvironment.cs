using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using WellaVio;

namespace ZallaFen.VBE
{
    // skeleton, filled by issue 7
    public class VBEEnvironment
    {
        public VBEEnvironment(Setting settings) { }
        public StreamWriter LogFileHandler { get; set; }
        public bool IsLoaded { get; private set; }
        public string LastLoadedModule { get; private set; }
        public Dictionary<string, VBECodeModule> Modules { get; } = new Dictionary<string, VBECodeModule>();
        public DataTable MappingTable { get; } = new DataTable();
        public event EventHandler<EventArgs> ReloadEnvironmentTask_Finished;
        public event EventHandler<EventArgs> ReloadSingleModuleTask_Finished;
        public void ReloadEnvironment() { }
        public void ReloadSingleModule(string moduleName) { throw new NotImplementedException(); }
    }
}
