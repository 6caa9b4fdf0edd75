/*
 * End-to-end tests of the branch service against the helper servers, plus two checks that need no
 * servers. Each server test builds a Branch, adjusts its settings file and constructs a ClassJson.
 * It then seeds center JSON and branch tables, runs one pull or send pass, and checks the branch
 * tables, the documents posted to the center and the event log. One test runs the built service
 * under mono-service to check start-up, recovery after the SQL helper restarts, and shutdown on
 * SIGTERM. Queue rows are inserted with STATUS 0; the tests expect 3 for a posted document and 2
 * for one that was not posted.
 */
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
        /// <summary>
        /// Uses its own connection instead of the SqlServerDAL singleton and reports false on any
        /// SqlException, so it can be polled while the server is down or the database is not ready.
        /// </summary>
        static bool TableExists(string connectionString, string table)
        {
            try
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    // OBJECT_ID with type U matches only user tables, and the empty database part
                    // in ".dbo." means the connection's current database. The literal 1 or 0 comes
                    // back as an int, which the cast expects.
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
        public void Service_starts_under_mono_service_outlives_a_sql_server_restart_and_stops_on_sigterm()
        {
            using (var branch = new Branch())
            {
                // --no-daemon keeps the service in the foreground as a child of the test, and the
                // lock file lives inside this Branch's Root. The working folder is the test output
                // folder, where the executable is expected.
                var psi = new ProcessStartInfo("mono-service", "--no-daemon -l:\"" + Path.Combine(branch.Root, "lock") + "\" CaldaLin.exe")
                {
                    UseShellExecute = false,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                };
                // Set on the child explicitly so its event log lands in this Branch's folder.
                psi.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + branch.EventLogFolder;
                using (var service = Process.Start(psi))
                {
                    var until = DateTime.Now.AddSeconds(60);
                    // Start-up counts as finished once BS_STORE_MATCHING_001 exists, and the other
                    // two tables are then expected as well.
                    while (!TableExists(branch.ConnectionString, "BS_STORE_MATCHING_001") && DateTime.Now < until)
                    {
                        Thread.Sleep(300);
                    }
                    Assert.True(TableExists(branch.ConnectionString, "BS_STORE_MESSAGES"));
                    Assert.True(TableExists(branch.ConnectionString, "BS_STORE_TRANSFER"));
                    Thread.Sleep(1000);

                    // The service must keep running while SQL is gone. The test waits up to 40 s
                    // for a "serviceLoop " entry, which shows the loop caught the failure and
                    // logged it.
                    branch.StopSqlServer();
                    for (until = DateTime.Now.AddSeconds(40); !branch.EventLog().Contains("serviceLoop ") && DateTime.Now < until; Thread.Sleep(300))
                    {
                    }
                    Assert.Contains("serviceLoop ", branch.EventLog());
                    Assert.False(service.HasExited);

                    // The restarted helper gets the same data folder, so the tables created before
                    // the outage are expected to be there.
                    branch.StartSqlServer();
                    // Drops this test process's pooled connections, which still point at the
                    // killed server and would fail on first use.
                    SqlConnection.ClearAllPools();
                    using (var conn = new SqlConnection(branch.ConnectionString))
                    {
                        conn.Open();
                        // LG_001_ and LG_001_01_ carry firm 1 and period 1 from Settings, in the
                        // three- and two-digit forms that Login stores in FirmInfo.
                        new SqlCommand("INSERT INTO LG_001_CLCARD (CODE, ORGLOGICREF) VALUES ('C1', 11); INSERT INTO LG_001_01_BSVISIT (CLIENTREF, NOTES) VALUES (1, 'ziyaret');"
                            + " INSERT INTO BS_STORE_TRANSFER (REFERANSNR, TABLENAME, STATUS) VALUES (1, 'BSVISIT', 0)", conn).ExecuteNonQuery();
                    }
                    // A single posted document within 60 s shows the service reconnected on its
                    // own after the outage.
                    for (until = DateTime.Now.AddSeconds(60); branch.Received().Length == 0 && DateTime.Now < until; Thread.Sleep(300))
                    {
                    }
                    Assert.Single(branch.Received());
                    // Sends SIGTERM through the kill command. The service must exit within 30 s,
                    // and its onStop entry is checked after the using block.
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
            // Firm 7, period 3, branch 4, manual pull, end-of-day sending, matching on, and a MAC
            // address that is not this machine's.
            File.WriteAllText(file, "[Logo Firma Tanımı]\nFirma No=7\nFirma Dönem No=3\n[Logo Kullanıcı Ve Şifre]\nKullanıcı=ALI\nŞifre=x1\n"
                + "[Başlangıç Bilgileri]\nSunucu Ip=127.0.0.1:9\nMağaza Nosu=4\nÇekme Şekli=MANUEL\nMerkeze Aktarım Şekli=Gün Sonu\n"
                + "Eşleşme Tablosu Kullanılacak=Evet\nŞube için Mac Adresi=00-00-5E-00-53-99\n");

            var info = new ClassJson.infoBar(dir);

            Assert.Equal("", info.error);
            // Expected conversions: "Gün Sonu" gives TransSendType false and "Evet" gives Matching
            // true, and the numbers come back as ints.
            Assert.Equal(new object[] { 7, 3, "ALI", "x1", "127.0.0.1:9", 4, "MANUEL", false, true },
                new object[] { info.Firmnr, info.Firmdnmnr, info.username, info.password, info.serverIp, info.Branchnr, info.TransType, info.TransSendType, info.Matching });
            // The foreign address is expected to be replaced by one of this machine's own
            // addresses and written back to the file, with the other lines kept.
            Assert.Contains(info.machineId, info.GetMyMacAddressList());
            Assert.NotEqual("00-00-5E-00-53-99", info.machineId);
            Assert.Contains("Şube için Mac Adresi=" + info.machineId, File.ReadAllText(file));
            Assert.Contains("Firma Dönem No=3", File.ReadAllText(file));

            var eventLog = Path.Combine(dir, "eventlog");
            // The variable is process-wide and is not restored; any later Branch sets it again in
            // its constructor.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLog);
            // Without the user and server sections, serverIp is expected to be empty and the log
            // to hold a "Kontrol Ediniz!" entry.
            File.WriteAllText(file, "[Logo Firma Tanımı]\nFirma No=7\nFirma Dönem No=3\n[Başlangıç Bilgileri]\nMağaza Nosu=4\n");
            Assert.Equal("", new ClassJson.infoBar(dir).serverIp);
            Assert.Contains("Kontrol Ediniz!", string.Join("\n", Directory.GetFiles(eventLog, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText)));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Numarator_increments_the_trailing_number_keeping_its_padding()
        {
            // No Branch is needed, since Numarator uses neither the registry values nor the
            // connection.
            var dal = SqlServerDAL.GetInstance();
            Assert.Equal("10002", dal.Numarator("10001"));
            Assert.Equal("ITM0100", dal.Numarator("ITM0099"));
            Assert.Equal("A10", dal.Numarator("A9"));
            // "999" turns every digit to 0 and gains a leading 1, and "KOD" has no trailing digit
            // so it gets "1" appended.
            Assert.Equal("1000", dal.Numarator("999"));
            Assert.Equal("KOD1", dal.Numarator("KOD"));
        }

        [Fact]
        public void Constructor_logs_in_creates_own_tables_and_loads_the_logo_schemas()
        {
            using (var branch = new Branch())
            {
                var cj = new ClassJson();

                // Expects a successful login with the settings Branch wrote, and the three own
                // tables created by the constructor.
                Assert.True(cj.isLogin);
                // Expects one BS_STORE_MESSAGES row per content type, in this order. CONTENT is
                // trimmed so that padded column values still match.
                Assert.Equal(new[] { "_ITEMSFORDESCKTOP", "_CLCARD", "_ROUTE", "_NEWS", "_CAMPAIGN" },
                    Branch.Sql("SELECT CONTENT FROM BS_STORE_MESSAGES").Rows.Cast<DataRow>().Select(r => ((string)r[0]).Trim()));
                Assert.Equal(0, Branch.Sql("SELECT * FROM BS_STORE_TRANSFER").Rows.Count);
                Assert.Equal(0, Branch.Sql("SELECT * FROM BS_STORE_MATCHING_001").Rows.Count);
                // The loaded schemas: 17 tables, and five ITEMS columns with their expected CLR
                // types.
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
                // The password is changed in the settings file before construction, which reads
                // it. The login then fails and a server-settings message is logged.
                branch.Settings(password: "WRONG");
                var cj = new ClassJson();

                Assert.False(cj.isLogin);
                Assert.Contains("MSSQL Sunucu ayarları", branch.EventLog());
            }
        }
        [Fact]
        public void Automatic_pull_inserts_items_customers_and_price_documents_then_updates_changed_items()
        {
            using (var branch = new Branch())
            {
                var cj = new ClassJson();
                // Five minutes ahead, so these records are newer than the date stored for each
                // content type and get picked up. Item 502, a day old, is expected to be skipped.
                var soon = DateTime.Now.AddMinutes(5);
                // Adds a _PRICEDOCUMENT row with the _CLCARD row's status and date, so that price
                // documents join the automatic pull.
                Branch.Exec("INSERT INTO BS_STORE_MESSAGES (CONTENT, STATUS, DATE_, RECORDCOUNT) SELECT '_PRICEDOCUMENT', STATUS, DATE_, 0 FROM BS_STORE_MESSAGES WHERE CONTENT='_CLCARD'");
                var dateBefore = (DateTime)Branch.Sql("SELECT DATE_ FROM BS_STORE_MESSAGES WHERE CONTENT='_ITEMSFORDESCKTOP'").Rows[0][0];
                branch.Center("_ITEMSFORDESCKTOP", "[" + Branch.Item(501, "ITM0001", "Çay", soon) + ", " + Branch.Item(502, "ITM0002", "Eski", DateTime.Now.AddDays(-1)) + "]");
                branch.Center("_CLCARD", "[" + Branch.Customer(11, "120.01", "Yılmaz Market", soon) + "]");
                branch.Center("_PRICEDOCUMENT", "[{\"LOGICALREF\": 3, \"USER_DOC_NUMBER\": \"F7\", \"DESCRIPTION\": \"Aralık\", \"BRANCH\": 1, \"CAPIBLOCK_MODIFIEDDATE\": \"" + Branch.At(soon) + "\","
                    + "\"BS_PRICE_TRAN_LINES\": [{\"LOGICALREF\": 5, \"STOCK_REFERANSNR\": 501, \"PRICE\": 123456.78}]}]");

                // The first pass is expected to insert item 501 with its units, barcodes, price
                // list, stock level and extra-field rows, customer 11, and the price document.
                cj.RemoteProseding_Automatic();

                var item = Branch.Sql("SELECT LOGICALREF, CODE, NAME FROM " + cj.shortTable("ITEMS", false) + " WHERE ORGLOGICREF=501").Rows.Cast<DataRow>().Single();
                int itemRef = (int)item["LOGICALREF"];
                Assert.Equal(0, Branch.Sql("SELECT * FROM " + cj.shortTable("ITEMS", false) + " WHERE ORGLOGICREF=502").Rows.Count);
                // Each barcode row is joined to its unit and must carry the unit's branch
                // LOGICALREF, not the center's ITMUNITAREF 31 or 32.
                var units = Branch.Sql("SELECT U.LOGICALREF, B.ITMUNITAREF FROM " + cj.shortTable("ITMUNITA", false) + " U, " + cj.shortTable("UNITBARCODE", false)
                    + " B WHERE B.ITEMREF=U.ITEMREF AND B.UNITLINEREF=U.UNITLINEREF AND U.ITEMREF=" + itemRef).Rows.Cast<DataRow>().ToList();
                Assert.Equal(2, units.Count);
                Assert.All(units, u => Assert.Equal(u[0], u[1]));
                var prcRef = (int)Branch.Sql("SELECT LOGICALREF FROM " + cj.shortTable("PRCLIST", false) + " WHERE CARDREF=" + itemRef).Rows[0][0];
                Assert.Equal(1, Branch.Sql("SELECT * FROM " + cj.shortTable("PRCLSTDIV", false) + " WHERE PARENTPRCREF=" + prcRef).Rows.Count);
                Assert.Equal(1, Branch.Sql("SELECT * FROM " + cj.shortTable("INVDEF", false) + " WHERE ITEMREF=" + itemRef).Rows.Count);
                Assert.Equal(1, Branch.Sql("SELECT * FROM " + cj.shortTable("DEFNFLDSCARDV", false) + " WHERE PARENTREF=" + itemRef).Rows.Count);
                Assert.Equal("Yılmaz Market", Branch.Sql("SELECT DEFINITION_ FROM " + cj.shortTable("CLCARD", false) + " WHERE ORGLOGICREF=11").Rows[0][0]);
                var header = Branch.Sql("SELECT USER_DOC_NUMBER FROM POSDB.dbo.BS_PRICE_TRAN_HEADRES").Rows[0];
                var line = Branch.Sql("SELECT HEADER_CODE, STOCK_REFERANSNR, STOCK_CODE, PRICE FROM POSDB.dbo.BS_PRICE_TRAN_LINES").Rows[0];
                // The price document is expected to be numbered "10001" in both header and line.
                // The line must point at the branch item's ref and code instead of center ref 501,
                // and keep the price exactly.
                Assert.Equal(new object[] { "10001", "10001", itemRef, item["CODE"], 123456.78 }, new[] { header[0], line[0], line[1], line[2], line[3] });
                // DATE_ of the items row must change, since it is the date sent with the next
                // pull.
                Assert.NotEqual(dateBefore, Branch.Sql("SELECT DATE_ FROM BS_STORE_MESSAGES WHERE CONTENT='_ITEMSFORDESCKTOP'").Rows[0][0]);

                // A later change to item 501 must update the existing row in place: same
                // LOGICALREF, new name, one ITEMS row, and still two barcodes rather than four.
                branch.Center("_ITEMSFORDESCKTOP", "[" + Branch.Item(501, "ITM0001", "Çay 1 kg", DateTime.Now.AddMinutes(10)) + "]");
                cj.RemoteProseding_Automatic();

                var after = Branch.Sql("SELECT LOGICALREF, NAME FROM " + cj.shortTable("ITEMS", false)).Rows.Cast<DataRow>().Single();
                Assert.Equal(new object[] { itemRef, "Çay 1 kg" }, after.ItemArray);
                Assert.Equal(2, Branch.Sql("SELECT * FROM " + cj.shortTable("UNITBARCODE", false)).Rows.Count);
            }
        }

        [Fact]
        public void Manual_pull_takes_only_this_branchs_messages_and_acknowledges_them()
        {
            using (var branch = new Branch())
            {
                // In manual mode, items are pulled only as this branch's _BRANCHMESSAGES entries
                // name them.
                branch.Settings(transType: "MANUEL");
                var cj = new ClassJson();
                var old = DateTime.Now.AddDays(-3);
                // Counts the center's unacknowledged messages for branch b. The center helper
                // understands the " AND BRANCH=n" filter and hides acknowledged ID/BRANCH pairs.
                Func<int, int> pending = b => cj.getMessage(cj.info.serverIp, "getjsonresult", new System.Collections.Generic.Dictionary<string, object>
                    { { "progrestype", "_BRANCHMESSAGES" }, { "Date", ClassJson.beginDateTime }, { "extraQuery", " AND BRANCH=" + b } })["Data"].Count();
                branch.Center("_BRANCHMESSAGES", "[{\"ID\": 1, \"BRANCH\": 1, \"TABLENAME\": \"MATERIAL\", \"COMMAND\": 1, \"CAPIBLOCK_MODIFIEDDATE\": \"" + Branch.At(old) + "\", \"BS_BRANCH_CONTENT\": [{\"MESSAGEID\": 1, \"REFERANSNR\": 501, \"CODE\": \"ITM0001\"}]},"
                    + "{\"ID\": 2, \"BRANCH\": 2, \"TABLENAME\": \"MATERIAL\", \"COMMAND\": 1, \"CAPIBLOCK_MODIFIEDDATE\": \"" + Branch.At(old) + "\", \"BS_BRANCH_CONTENT\": [{\"MESSAGEID\": 2, \"REFERANSNR\": 502, \"CODE\": \"ITM0002\"}]}]");
                // An unparsable items file makes the center helper answer 500 with {}. The
                // expected outcome is no item inserted and message 1 left unacknowledged.
                branch.Center("_ITEMSFORDESCKTOP", "[");
                cj.RemoteProseding_Manuel();

                Assert.Equal(0, Branch.Sql("SELECT * FROM " + cj.shortTable("ITEMS", false)).Rows.Count);
                Assert.Equal(1, pending(1));

                // Both items are three days old, yet the pull takes 501, the item named in branch
                // 1's message. Item 502 belongs to branch 2's message and must stay out.
                branch.Center("_ITEMSFORDESCKTOP", "[" + Branch.Item(501, "ITM0001", "Çay", old) + ", " + Branch.Item(502, "ITM0002", "Şeker", old) + "]");
                cj.RemoteProseding_Manuel();

                Assert.Equal(501, Branch.Sql("SELECT ORGLOGICREF FROM " + cj.shortTable("ITEMS", false)).Rows.Cast<DataRow>().Single()[0]);
                // Branch 1's message is acknowledged after the successful pull, while branch 2's
                // is left untouched.
                Assert.Equal(0, pending(1));
                Assert.Equal(1, pending(2));
            }
        }

        [Fact]
        public void Send_posts_queued_documents_with_center_refs_and_marks_their_status()
        {
            using (var branch = new Branch())
            {
                var cj = new ClassJson();
                Func<string, string, string, int> insert = (table, cols, values) => Branch.Exec("INSERT INTO " + cj.longTable(table) + " (" + cols + ") VALUES (" + values + ")");
                // Customer C1 has center ref 11, C2 has none (0), and item I1 has center ref 501.
                // The queued rows and the expected refs below count on the first row in each table
                // getting ref 1.
                Branch.Exec("INSERT INTO " + cj.shortTable("CLCARD", false) + " (CODE, ORGLOGICREF) VALUES ('C1', 11)");
                Branch.Exec("INSERT INTO " + cj.shortTable("CLCARD", false) + " (CODE, ORGLOGICREF) VALUES ('C2', 0)");
                Branch.Exec("INSERT INTO " + cj.shortTable("ITEMS", false) + " (CODE, ORGLOGICREF) VALUES ('I1', 501)");
                // A visit to the customer without a center ref; the log is expected to name
                // LOGICALREF=2.
                insert("BSVISIT", "CLIENTREF, NOTES", "2, 'eşleşmemiş cari'");
                insert("INVOICE", "TRCODE, FICHENO, CLIENTREF, SALESMANREF, NETTOTAL", "8, 'F1', 1, 0, 10.5");
                insert("INVOICE", "TRCODE, FICHENO, CLIENTREF, SALESMANREF, NETTOTAL", "8, 'F2', 1, 0, 4");
                insert("STFICHE", "TRCODE, FICHENO, INVOICEREF, CLIENTREF", "8, 'F1', 1, 1");
                insert("STFICHE", "TRCODE, FICHENO, INVOICEREF, CLIENTREF", "8, 'S2', 0, 1");
                insert("STLINE", "STOCKREF, LINETYPE, IOCODE, STFICHEREF, INVOICEREF, CLIENTREF, AMOUNT", "1, 0, 4, 1, 1, 1, 2");
                insert("STLINE", "STOCKREF, LINETYPE, IOCODE, STFICHEREF, INVOICEREF, CLIENTREF, AMOUNT", "1, 0, 4, 2, 0, 1, 3");
                insert("SLTRANS", "STFICHEREF, SLREF, AMOUNT", "2, 7, 3");
                insert("CSROLL", "TRCODE, ROLLNO, CARDREF", "1, 'R1', 1");
                insert("CSCARD", "DOC, PORTFOYNO, AMOUNT", "1, 'P1', 100");
                insert("CSTRANS", "CSREF, ROLLREF", "1, 1");
                foreach (var module in new[] { 4, 6 })
                {
                    insert("CLFLINE", "CLIENTREF, SOURCEFREF, MODULENR, AMOUNT", "1, 1, " + module + ", 10.5");
                    insert("PAYTRANS", "CARDREF, FICHEREF, MODULENR, TOTAL", "1, 1, " + module + ", 10.5");
                }
                // The queue rows get IDs 1 to 6 in this order, and the last one points at a visit
                // 99 that does not exist.
                Branch.Exec("INSERT INTO BS_STORE_TRANSFER (REFERANSNR, TABLENAME, STATUS) VALUES (1, 'BSVISIT', 0), (2, 'INVOICE', 0), (1, 'INVOICE', 0), (2, 'STFICHE', 0), (1, 'CSROLL', 0), (99, 'BSVISIT', 0)");

                cj.RemoteProseding_Automatic();

                // Rows 3 to 5 (invoice 1, STFICHE 2, CSROLL 1) are posted and set to 3. The visit
                // to the unmatched customer and invoice 2 are set to 2, and row 6 is expected to
                // be gone.
                Assert.Equal(new[] { "1:2", "2:2", "3:3", "4:3", "5:3" }, Branch.Sql("SELECT ID, STATUS FROM BS_STORE_TRANSFER ORDER BY ID").Rows.Cast<DataRow>().Select(r => r[0] + ":" + r[1]));
                Assert.Contains("LOGICALREF=2", branch.EventLog());
                // Posting order follows the queue: INVOICE, STFICHE, CSROLL.
                var sent = branch.Received().Select(JObject.Parse).ToArray();
                Assert.Equal(new[] { "INVOICE", "STFICHE", "CSROLL" }, sent.Select(d => (string)d["TABLE_NAME"]));
                // Branch refs are replaced by center refs on the way out. Customer 1 becomes 11 in
                // the invoice and its STFICHE, CLFLINE and PAYTRANS rows, and item 1 becomes 501
                // in STLINE. SLREF 7 and the portfolio number go out unchanged.
                Assert.Equal(new[] { 11, 11, 501, 11, 11 }, new[] { sent[0]["CLIENTREF"], sent[0]["STFICHE"][0]["CLIENTREF"], sent[0]["STLINE"][0]["STOCKREF"], sent[0]["CLFLINE"][0]["CLIENTREF"], sent[0]["PAYTRANS"][0]["CARDREF"] }.Select(t => (int)t));
                Assert.Equal(7, (int)sent[1]["SLTRANS"][0]["SLREF"]);
                Assert.Equal("P1", (string)sent[2]["CSCARD"][0]["PORTFOYNO"]);

                // End-of-day sending with a new ClassJson: the newly queued row, ID 7, must stay
                // at 0, and nothing more is posted during the automatic pass.
                branch.Settings(sendType: "Gün Sonu");
                cj = new ClassJson();
                Branch.Exec("INSERT INTO BS_STORE_TRANSFER (REFERANSNR, TABLENAME, STATUS) VALUES (1, 'CSROLL', 0)");
                cj.RemoteProseding_Automatic();

                Assert.Equal(0, Branch.Sql("SELECT STATUS FROM BS_STORE_TRANSFER WHERE ID=7").Rows[0][0]);
                Assert.Equal(3, branch.Received().Length);
            }
        }

        [Fact]
        public void Matching_mode_records_pairs_updates_through_them_and_maps_sent_refs_by_centerid()
        {
            using (var branch = new Branch())
            {
                // In matching mode, pulled records are paired with their branch refs in
                // BS_STORE_MATCHING_001.
                branch.Settings(matching: "EVET");
                var cj = new ClassJson();
                branch.Center("_CLCARD", "[" + Branch.Customer(11, "120.01", "Yılmaz", DateTime.Now.AddMinutes(5)) + "]");
                cj.RemoteProseding_Automatic();

                // The pair holds the table name, the branch LOGICALREF and center ref 11.
                var pair = Branch.Sql("SELECT TABLENAME, BRANCHID, CENTERID FROM BS_STORE_MATCHING_001").Rows.Cast<DataRow>().Single();
                var clRef = (int)Branch.Sql("SELECT LOGICALREF FROM " + cj.shortTable("CLCARD", false)).Rows[0][0];
                Assert.Equal(new object[] { "CLCARD", clRef, 11 }, pair.ItemArray);

                branch.Center("_CLCARD", "[" + Branch.Customer(11, "120.01", "Yılmaz Gıda", DateTime.Now.AddMinutes(10)) + "]");
                // After ORGLOGICREF is cleared, the matching table is the only link between the
                // branch customer and center ref 11, for both the update and the send below.
                Branch.Exec("UPDATE " + cj.shortTable("CLCARD", false) + " SET ORGLOGICREF=0");
                Branch.Exec("INSERT INTO " + cj.longTable("BSVISIT") + " (CLIENTREF, NOTES) VALUES (" + clRef + ", 'ziyaret')");
                Branch.Exec("INSERT INTO BS_STORE_TRANSFER (REFERANSNR, TABLENAME, STATUS) VALUES (1, 'BSVISIT', 0)");
                cj.RemoteProseding_Automatic();

                // The same row is updated through the pair, and no second customer is inserted.
                Assert.Equal(new object[] { clRef, "Yılmaz Gıda" }, Branch.Sql("SELECT LOGICALREF, DEFINITION_ FROM " + cj.shortTable("CLCARD", false)).Rows.Cast<DataRow>().Single().ItemArray);
                // The visit's CLIENTREF is mapped to 11 through CENTERID, and its queue row is
                // marked 3.
                Assert.Equal(11, (int)JObject.Parse(branch.Received().Single())["CLIENTREF"]);
                Assert.Equal(3, Branch.Sql("SELECT STATUS FROM BS_STORE_TRANSFER").Rows[0][0]);
            }
        }
    }
}
