using System;
using Npgsql;

namespace ZallaFen
{
    // Usage log: one row per start of the add-in, table from AzureDB.sql.
    // Errors go to the caller (Setting.WriteAzureLogInfos logs them).
    public static class AzureDB
    {
        // Set from the ini setting LogDatabaseConnection; empty = no log is written
        public static string ConnectionString { get; set; } = "";

        public static void WriteLogInformation(string addInName, string version, string companyName, string licenseKey, string info, string appInfo)
        {
            if (String.IsNullOrEmpty(ConnectionString))
                return;

            using (NpgsqlConnection con = new NpgsqlConnection(ConnectionString))
            {
                con.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand("INSERT INTO addin_log (logged_at, addin_name, version, company_name, license_key, info, app_info) VALUES (@t, @n, @v, @c, @k, @i, @a)", con))
                {
                    cmd.Parameters.AddWithValue("t", DateTime.Now);
                    cmd.Parameters.AddWithValue("n", addInName ?? "");
                    cmd.Parameters.AddWithValue("v", version ?? "");
                    cmd.Parameters.AddWithValue("c", companyName ?? "");
                    cmd.Parameters.AddWithValue("k", licenseKey ?? "");
                    cmd.Parameters.AddWithValue("i", info ?? "");
                    cmd.Parameters.AddWithValue("a", appInfo ?? "");
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
