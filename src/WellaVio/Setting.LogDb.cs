namespace WellaVio
{
    public partial class Setting
    {
        // Npgsql connection string of the usage log (ZallaFen.AzureDB); empty = no log
        public string LogDatabaseConnection
        {
            get { return ZallaFen.DataHandler.CString(IniFileHandler.GetValue("LogDatabaseConnection", "")); }
        }
    }
}
