/*
 * Checks that Setting.WriteAzureLogInfos inserts exactly one row into the addin_log table of the
 * PostgreSQL database named by WELLAVIO_TEST_PG. The test runs the AzureDB.sql script first and
 * records the highest existing id. It then points AzureDB.ConnectionString at the database for the
 * call only. Finally it reads back every row above that id and compares its columns with the
 * Setting's add-in name, version, licence key and application info.
 */
using System;
using System.IO;
using Npgsql;
using Xunit;
using ZallaFen;

namespace WellaVio.Tests
{
    public class AzureDBTests
    {
        [Fact]
        public void WriteAzureLogInfos_WritesRowToPostgreSQL()
        {
            string sConn = Environment.GetEnvironmentVariable("WELLAVIO_TEST_PG");
            Assert.False(String.IsNullOrEmpty(sConn), "WELLAVIO_TEST_PG is not set: it must hold the Npgsql connection string of a PostgreSQL on 127.0.0.1 (.ci/run sets it)");

            string sDir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binary's folder one directory at a time until a folder
            // holding src/ZallaFen/AzureDB.sql is found, so the script is located wherever the
            // build output lies.
            while (!File.Exists(Path.Combine(sDir, "src", "ZallaFen", "AzureDB.sql")))
                sDir = Path.GetDirectoryName(sDir.TrimEnd(Path.DirectorySeparatorChar));
            long nLastId;
            using (NpgsqlConnection con = new NpgsqlConnection(sConn))
            {
                con.Open();
                new NpgsqlCommand(File.ReadAllText(Path.Combine(sDir, "src", "ZallaFen", "AzureDB.sql")), con).ExecuteNonQuery();
                // COALESCE gives 0 for an empty table, so the later "id > @id" query sees only
                // rows added by this test's call.
                nLastId = Convert.ToInt64(new NpgsqlCommand("SELECT COALESCE(MAX(id), 0) FROM addin_log", con).ExecuteScalar());
            }

            Setting settings = TestHost.NewSetting();
            settings.IniFileHandler.SetValue("LogDatabaseConnection", sConn);
            try
            {
                // The static connection string is set only around the call and emptied in finally,
                // even if the call throws, so the value does not carry over to other code in the
                // process.
                AzureDB.ConnectionString = settings.LogDatabaseConnection;
                settings.WriteAzureLogInfos();
            }
            finally { AzureDB.ConnectionString = ""; }

            using (NpgsqlConnection con = new NpgsqlConnection(sConn))
            {
                con.Open();
                NpgsqlCommand cmd = new NpgsqlCommand("SELECT addin_name, version, license_key, app_info FROM addin_log WHERE id > @id", con);
                cmd.Parameters.AddWithValue("id", (int)nLastId);
                using (NpgsqlDataReader rd = cmd.ExecuteReader())
                {
                    Assert.True(rd.Read(), "no row written");
                    Assert.Equal(settings.AddInName, rd.GetString(0));
                    Assert.Equal(Setting.AddInVersion.ToString(), rd.GetString(1));
                    // TestHost.NewSetting starts a trial, so the logged licence key is the DEMO
                    // key.
                    Assert.StartsWith("DEMO - ", rd.GetString(2));
                    Assert.Equal(settings.LicenseKey, rd.GetString(2));
                    Assert.Equal("Microsoft Excel 16.0", rd.GetString(3));
                    Assert.False(rd.Read(), "more than one row written");
                }
            }
        }
    }
}
