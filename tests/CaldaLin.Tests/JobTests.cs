using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using EntiretyObjects;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CaldaLin.Tests
{
    public class JobTests
    {
        static bool TableExists(string connectionString, string table)
        {
            try
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    var sql = "IF OBJECT_ID (N'.dbo." + table + "', N'U') IS NOT NULL SELECT 1 AS res ELSE SELECT 0 AS res;";
                    return (int)new SqlCommand(sql, conn).ExecuteScalar() == 1;
                }
            }
            catch (SqlException)
            {
                return false;
            }
        }

        [Fact]
        public void Service_starts_under_mono_service_and_stops_on_sigterm()
        {
            using (var branch = new Branch())
            {
                var psi = new ProcessStartInfo("mono-service", "--no-daemon -l:\"" + Path.Combine(branch.Root, "lock") + "\" CaldaLin.exe")
                {
                    UseShellExecute = false,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                };
                psi.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + branch.EventLogFolder;
                using (var service = Process.Start(psi))
                {
                    var until = DateTime.Now.AddSeconds(60);
                    while (!TableExists(branch.ConnectionString, "BS_STORE_MATCHING_001") && DateTime.Now < until)
                    {
                        Thread.Sleep(300);
                    }
                    Assert.True(TableExists(branch.ConnectionString, "BS_STORE_MESSAGES"));
                    Assert.True(TableExists(branch.ConnectionString, "BS_STORE_TRANSFER"));
                    Thread.Sleep(1000);
                    Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                    Assert.True(service.WaitForExit(30000));
                }
                Assert.Contains("onStart", branch.EventLog());
                Assert.Contains("onStop", branch.EventLog());
            }
        }

        [Fact]
        public void Settings_are_read_and_a_foreign_mac_is_replaced_in_the_file()
        {
            var dir = Path.Combine(Path.GetTempPath(), "caldalin-ini-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "BarConfig.ini");
            File.WriteAllText(file, "[Logo Firma Tanımı]\nFirma No=7\nFirma Dönem No=3\n[Logo Kullanıcı Ve Şifre]\nKullanıcı=ALI\nŞifre=x1\n"
                + "[Başlangıç Bilgileri]\nSunucu Ip=127.0.0.1:9\nMağaza Nosu=4\nÇekme Şekli=MANUEL\nMerkeze Aktarım Şekli=Gün Sonu\n"
                + "Eşleşme Tablosu Kullanılacak=Evet\nŞube için Mac Adresi=00-00-5E-00-53-99\n");

            var info = new ClassJson.infoBar(dir);

            Assert.Equal("", info.error);
            Assert.Equal(new object[] { 7, 3, "ALI", "x1", "127.0.0.1:9", 4, "MANUEL", false, true },
                new object[] { info.Firmnr, info.Firmdnmnr, info.username, info.password, info.serverIp, info.Branchnr, info.TransType, info.TransSendType, info.Matching });
            Assert.Contains(info.machineId, info.GetMyMacAddressList());
            Assert.NotEqual("00-00-5E-00-53-99", info.machineId);
            Assert.Contains("Şube için Mac Adresi=" + info.machineId, File.ReadAllText(file));
            Assert.Contains("Firma Dönem No=3", File.ReadAllText(file));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Numarator_increments_the_trailing_number_keeping_its_padding()
        {
            var dal = SqlServerDAL.GetInstance();
            Assert.Equal("10002", dal.Numarator("10001"));
            Assert.Equal("ITM0100", dal.Numarator("ITM0099"));
            Assert.Equal("A10", dal.Numarator("A9"));
            Assert.Equal("1000", dal.Numarator("999"));
            Assert.Equal("KOD1", dal.Numarator("KOD"));
        }

        [Fact]
        public void Constructor_logs_in_creates_own_tables_and_loads_the_logo_schemas()
        {
            using (var branch = new Branch())
            {
                var cj = new ClassJson();

                Assert.True(cj.isLogin);
                Assert.Equal(new[] { "_ITEMSFORDESCKTOP", "_CLCARD", "_ROUTE", "_NEWS", "_CAMPAIGN" },
                    Branch.Sql("SELECT CONTENT FROM BS_STORE_MESSAGES").Rows.Cast<DataRow>().Select(r => ((string)r[0]).Trim()));
                Assert.Equal(0, Branch.Sql("SELECT * FROM BS_STORE_TRANSFER").Rows.Count);
                Assert.Equal(0, Branch.Sql("SELECT * FROM BS_STORE_MATCHING_001").Rows.Count);
                Assert.Equal(17, cj.objDataSet.Tables.Count);
                var items = cj.objDataSet.Tables["ITEMS"].Columns;
                Assert.Equal(new[] { typeof(int), typeof(string), typeof(short), typeof(double), typeof(DateTime) },
                    new[] { "ORGLOGICREF", "CODE", "CARDTYPE", "VAT", "CAPIBLOCK_MODIFIEDDATE" }.Select(c => items[c].DataType));
            }
        }

        [Fact]
        public void Constructor_with_a_wrong_logo_password_is_not_logged_in()
        {
            using (var branch = new Branch())
            {
                branch.Settings(password: "WRONG");
                var cj = new ClassJson();

                Assert.False(cj.isLogin);
                Assert.Contains("MSSQL Sunucu ayarları", branch.EventLog());
            }
        }
    }
}
