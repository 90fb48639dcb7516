using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using NetOffice.VBIDEApi;
using WellaVio;

namespace ZallaFen.VBE
{
    // The procedures of the active workbook's VBA project: Modules by name and MappingTable (ProcedureName,
    // ModuleName, IsPublic 1/0). Both are changed under lock (MappingTable).
    public class VBEEnvironment
    {
        private readonly Setting _settings;

        public VBEEnvironment(Setting settings)
        {
            _settings = settings;
            // The column order must match the Rows.Add call in LoadModule.
            MappingTable.Columns.Add("ProcedureName", typeof(string));
            MappingTable.Columns.Add("ModuleName", typeof(string));
            MappingTable.Columns.Add("IsPublic", typeof(int));
        }

        public StreamWriter LogFileHandler { get; set; }
        public bool IsLoaded { get; private set; }
        public string LastLoadedModule { get; private set; }
        public Dictionary<string, VBECodeModule> Modules { get; } = new Dictionary<string, VBECodeModule>(StringComparer.OrdinalIgnoreCase);
        public DataTable MappingTable { get; } = new DataTable("MappingTable");
        public event EventHandler<EventArgs> ReloadEnvironmentTask_Finished;
        public event EventHandler<EventArgs> ReloadSingleModuleTask_Finished;

        public void ReloadEnvironment()
        {
            // Runs on a thread-pool thread; the Finished event is raised there too, so handlers
            // run off the UI thread.
            Task.Run(() =>
            {
                try
                {
                    // Readers of MappingTable or Modules must take the same lock; both are cleared
                    // and filled inside it.
                    lock (MappingTable)
                    {
                        MappingTable.Rows.Clear();
                        Modules.Clear();
                        foreach (VBComponent component in _settings.ExcelApplication.ActiveWorkbook.VBProject.VBComponents)
                            LoadModule(component);
                    }
                    // Set only on success and never reset, so it stays true after a later failed
                    // reload.
                    IsLoaded = true;
                }
                catch (Exception ex)
                {
                    AddInHelpers.StoreLastError(ex, _settings.AddInRegistryPath, _settings.AddInProgId, "VBEEnvironment.ReloadEnvironment", LogFileHandler);
                }
                // Raised whether loading worked or failed.
                ReloadEnvironmentTask_Finished?.Invoke(this, EventArgs.Empty);
            });
        }

        public void ReloadSingleModule(string moduleName)
        {
            Task.Run(() =>
            {
                try
                {
                    lock (MappingTable)
                    {
                        // Backwards, so RemoveAt does not shift rows not yet checked.
                        for (int i = MappingTable.Rows.Count - 1; i >= 0; i--)
                            if (string.Equals(DataHandler.CString(MappingTable.Rows[i]["ModuleName"]), moduleName, StringComparison.OrdinalIgnoreCase))
                                MappingTable.Rows.RemoveAt(i);
                        Modules.Remove(moduleName);
                        // a removed module leaves no rows
                        foreach (VBComponent component in _settings.ExcelApplication.ActiveWorkbook.VBProject.VBComponents)
                            if (string.Equals(component.Name, moduleName, StringComparison.OrdinalIgnoreCase))
                                LoadModule(component);
                    }
                    // Set only on success; handlers of ReloadSingleModuleTask_Finished can read
                    // which module was loaded.
                    LastLoadedModule = moduleName;
                }
                catch (Exception ex)
                {
                    AddInHelpers.StoreLastError(ex, _settings.AddInRegistryPath, _settings.AddInProgId, "VBEEnvironment.ReloadSingleModule", LogFileHandler);
                }
                ReloadSingleModuleTask_Finished?.Invoke(this, EventArgs.Empty);
            });
        }

        // Only procedures of standard modules can be called without an object; Private ones only from their own module.
        private void LoadModule(VBComponent component)
        {
            VBECodeModule module = new VBECodeModule(_settings.ExcelApplication, component.Name);
            // Class, form and sheet modules get IsPublic 0 for every procedure.
            bool bStandard = component.Type == NetOffice.VBIDEApi.Enums.vbext_ComponentType.vbext_ct_StdModule;
            foreach (VBECodeProcedure proc in module.Procedures)
                MappingTable.Rows.Add(proc.Name, component.Name, bStandard && proc.Accessibility != MemberAccessibility.ma_Private ? 1 : 0);
            // The indexer replaces an entry with the same name instead of throwing.
            Modules[component.Name] = module;
        }
    }
}
