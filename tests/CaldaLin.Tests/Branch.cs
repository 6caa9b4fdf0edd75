/*
 * Sets up and tears down a throwaway environment for the integration tests and offers helpers to
 * seed and inspect it. The constructor picks two free ports and launches the SQL and center helper
 * processes from the repository's stubs folder. It then writes the registry values that
 * SqlServerDAL.GetInstance reads and the settings file the code under test parses. Tests seed
 * center data with Center, Item and Customer, run SQL through the SqlServerDAL singleton with Sql
 * and Exec, and read results back with EventLog and Received. The registry key and the environment
 * variable are shared per user and per process, so the assembly attribute turns off parallel test
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EntiretyObjects;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaldaLin.Tests
{
    // A branch as the service sees it: both stand-ins started on free loopback ports over fresh folders,
    // the Posmatik registry values and BarConfig.ini pointing at them, the event log routed to a folder.
    public sealed class Branch : IDisposable
    {
        /// <summary>
        /// Root holds every folder of this instance and is deleted by Dispose; ConnectionString
        /// points at the SQL helper on its loopback port.
        /// </summary>
        public readonly string Root, PosFolder, CenterFolder, EventLogFolder, ConnectionString;
        readonly int sqlPort, centerPort;
        /// <summary>
        /// Processes are kept in start order. Index 0 is the SQL helper because the constructor
        /// starts it before the center one. A restart appends the new SQL process at the end, where
        /// Dispose still reaches it.
        /// </summary>
        readonly List<Process> standIns = new List<Process>();

        public Branch()
        {
            Root = Path.Combine(Path.GetTempPath(), "caldalin-test-" + Guid.NewGuid().ToString("N"));
            PosFolder = Directory.CreateDirectory(Path.Combine(Root, "posmatik")).FullName;
            CenterFolder = Directory.CreateDirectory(Path.Combine(Root, "center")).FullName;
            EventLogFolder = Path.Combine(Root, "eventlog");
            // Both ports are chosen before any process starts, so the connection string and the
            // settings file can name them.
            sqlPort = FreePort();
            centerPort = FreePort();
            StartSqlServer();
            StartStandIn("center/bin/Debug/net10.0/CenterStub.dll", centerPort, CenterFolder);
            ConnectionString = "Data Source=127.0.0.1," + sqlPort + ";Initial Catalog=LOGODB;User ID=sa;Password=sa";
            // CreateSubKey opens the key or creates it. GetInstance rereads these values on every
            // call, so SqlServerDAL follows whichever Branch wrote last.
            using (var key = Registry.CurrentUser.CreateSubKey(SqlServerDAL.SettingsKey))
            {
                key.SetValue("Path", PosFolder);
                key.SetValue("ConnectionString", ConnectionString);
                key.Flush();
            }
            // Sends Mono's local event log to files under this folder for code running in this
            // process; EventLog reads them back.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
            Settings();
        }

        /// <summary>
        /// Rewrites the whole settings file with the given options, and the server address line
        /// carries the center helper's port. Call it before constructing a ClassJson, as the tests
        /// do.
        /// </summary>
        public void Settings(string transType = "OTOMATIK", string sendType = "Anlık", string matching = "HAYIR", string password = "LOGO")
        {
            File.WriteAllText(Path.Combine(PosFolder, "BarConfig.ini"), "[Logo Firma Tanımı]\nFirma No=1\nFirma Dönem No=1\n"
                + "[Logo Kullanıcı Ve Şifre]\nKullanıcı=LOGO\nŞifre=" + password + "\n"
                + "[Başlangıç Bilgileri]\nSunucu Ip=127.0.0.1:" + centerPort + "\nMağaza Nosu=1\nÇekme Şekli=" + transType + "\n"
                + "Merkeze Aktarım Şekli=" + sendType + "\nEşleşme Tablosu Kullanılacak=" + matching + "\nŞube için Mac Adresi=\n");
        }

        /// <summary>
        /// Climbs from the test output folder to the first ancestor that contains a stubs folder.
        /// If there is none, Parent becomes null and the loop throws.
        /// </summary>
        static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        /// <summary>
        /// Binding port 0 lets the system pick an unused loopback port, which is released at once,
        /// so it is only known to be free at that moment.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        void StartStandIn(string dll, int port, string folder)
        {
            // Quoting the paths keeps folders with spaces as single arguments. The process joins
            // the list before the wait so that Dispose can kill it.
            var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(RepoRoot(), "stubs", dll) + "\" " + port + " \"" + folder + "\"") { UseShellExecute = false };
            standIns.Add(Process.Start(psi));
            // Tries a TCP connect every 100 ms. The exception filter swallows refusals only until
            // the 30-second deadline; after that the SocketException propagates and setup fails.
            for (var until = DateTime.Now.AddSeconds(30); ; Thread.Sleep(100))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException) when (DateTime.Now < until)
                {
                }
            }
        }

        public void StartSqlServer()
        {
            // The data folder is the same on every start, so a restarted server gets the folder
            // the stopped one used.
            StartStandIn("sqlserver/bin/Debug/net10.0/SqlServerStub.dll", sqlPort, Path.Combine(Root, "sql"));
        }

        public void StopSqlServer()
        {
            // Relies on the SQL helper sitting at index 0 (see standIns). A second call after
            // StartSqlServer would target that first, already stopped process.
            standIns[0].Kill();
            standIns[0].WaitForExit(5000);
        }

        public static string At(DateTime d)
        {
            // Month, day and four-digit year separated by slashes, then 24-hour time, fixed by the
            // invariant culture whatever the machine's settings. The center helper parses dates in
            // this shape.
            return d.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public void Center(string type, string json)
        {
            // Overwrites the JSON array the center helper serves for that content type. The helper
            // rereads the folder on every request, so a change applies to the next pull.
            File.WriteAllText(Path.Combine(CenterFolder, type + ".json"), json);
        }

        // The center's item record: two units with a barcode each, a price list with one PRCLSTDIV.
        public static string Item(int lref, string code, string name, DateTime modified)
        {
            // Code and name are inserted without escaping, so they must not contain quotes or
            // backslashes. Each barcode is "869" followed by lref and the unit line: lref 501
            // gives "8695011" and "8695012".
            return "{\"LOGICALREF\": " + lref + ", \"CODE\": \"" + code + "\", \"NAME\": \"" + name + "\", \"CARDTYPE\": 1, \"VAT\": 8, \"CAPIBLOCK_MODIFIEDDATE\": \"" + At(modified) + "\","
                + "\"PRCLIST\": [{\"CODE\": \"P9\", \"PTYPE\": 2, \"PRICE\": 45.5, \"PRCLSTDIV\": [{\"UNITREF\": 21, \"DIVCODE\": \"1\", \"PRICE\": 45.5}]}],"
                + "\"ITMUNITA\": [{\"UNITLINEREF\": 21, \"LINENR\": 1, \"CONVFACT1\": 1}, {\"UNITLINEREF\": 22, \"LINENR\": 2, \"CONVFACT1\": 12}],"
                + "\"UNITBARCODE\": [{\"UNITLINEREF\": 21, \"ITMUNITAREF\": 31, \"BARCODE\": \"869" + lref + "1\"}, {\"UNITLINEREF\": 22, \"ITMUNITAREF\": 32, \"BARCODE\": \"869" + lref + "2\"}],"
                + "\"INVDEF\": [{\"INVENNO\": 0, \"MINLEVEL\": 5}], \"DEFNFLDSCARDV\": [{\"MODULENR\": 6, \"TEXTFLDS1\": \"raf 3\"}]}";
        }

        public static string Customer(int lref, string code, string name, DateTime modified)
        {
            return "{\"LOGICALREF\": " + lref + ", \"CODE\": \"" + code + "\", \"DEFINITION_\": \"" + name + "\", \"CARDTYPE\": 3, \"CAPIBLOCK_MODIFIEDDATE\": \"" + At(modified) + "\"}";
        }

        /// <summary>
        /// Sql and Exec use the singleton's shared connection, so it must already hold a connection
        /// from Open. Every test here constructs a ClassJson before calling them.
        /// </summary>
        public static DataTable Sql(string sql)
        {
            return SqlServerDAL.GetInstance().GetDataTable(sql);
        }

        public static int Exec(string sql)
        {
            return SqlServerDAL.GetInstance().PutDataTable(sql);
        }

        public string EventLog()
        {
            // Joins every .log file below the folder with newlines, or gives "" before anything
            // has been logged. Tests only search the result with Contains, so file order does not
            // matter.
            return Directory.Exists(EventLogFolder)
                ? string.Join("\n", Directory.GetFiles(EventLogFolder, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText))
                : "";
        }

        public string[] Received()
        {
            var dir = Path.Combine(CenterFolder, "received");
            // Sorts by the numeric file name, so "10.json" follows "9.json" and the documents come
            // back in the order the center helper received them. A non-numeric file name makes
            // int.Parse throw.
            return Directory.Exists(dir)
                ? Directory.GetFiles(dir).OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f))).Select(File.ReadAllText).ToArray()
                : new string[0];
        }

        public void Dispose()
        {
            // Errors from processes that have already exited are ignored, and the folder is
            // deleted even if a kill fails. The registry values stay until the next Branch
            // overwrites them.
            foreach (var p in standIns)
            {
                try
                {
                    p.Kill();
                    p.WaitForExit(5000);
                }
                catch (Exception)
                {
                }
            }
            try
            {
                Directory.Delete(Root, true);
            }
            catch (Exception)
            {
            }
        }
    }
}
