/*
 * Synchronizes a store database with a central HTTP server. The constructor reads settings through
 * infoBar, logs in through the SqlServerDAL singleton, creates bookkeeping tables and caches
 * firm-table schemas in objDataSet. RemoteProseding_Automatic and RemoteProseding_Manuel pull JSON
 * through getMessage and write it with tableInsertForChange, which uses Recording, Updating and
 * RecordingToPos inside per-record transactions. Both then push the documents queued in
 * BS_STORE_TRANSFER, flattening each with ourTable and posting it with jsonPost. Keys are
 * translated between local and central records either through ORGLOGICREF columns or through the
 * BS_STORE_MATCHING table, as info.Matching selects.
 */
using EntiretyObjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace CaldaLin
{
    /// <summary>
    /// All setup happens in the constructor. The processing methods do not check isLogin
    /// themselves. Recording and Updating index objDataSet, which the constructor fills only after
    /// a successful login.
    /// </summary>
    public class ClassJson
    {
        public bool OffOrOnline;
        /// <summary>
        /// Shared data-access singleton used by most queries here. The insert and update methods
        /// use the connection and transaction passed to them instead.
        /// </summary>
        public SqlServerDAL sqlserverdal;
        /// <summary>
        /// True only when Open and Login both succeeded in the constructor; when it is false, the
        /// DAL singleton has already been disposed.
        /// </summary>
        public bool isLogin;
        /// <summary>
        /// Settings read from BarConfig.ini. Its serverIp, machineId, Matching and TransSendType
        /// steer both RemoteProseding methods.
        /// </summary>
        public infoBar info;
        /// <summary>
        /// Sent as the Date value of every request in RemoteProseding_Manuel in place of a stored
        /// DATE_. It is written in the month/day/year hour:minute:second layout that parseDateLong
        /// reads.
        /// </summary>
        public const string beginDateTime = "11/16/1968 00:00:00";
        static void errorWrite_(List<string> errorList, string mainPath)
        {
            try
            {
                var pth = mainPath + "Branch";
                if (!Directory.Exists(pth))
                {
                    Directory.CreateDirectory(pth);
                }
            }
            catch (Exception)
            { }
            try
            {
                using (TextWriter tw = new StreamWriter(mainPath + "Branch\\HataListesi.txt", true))
                {
                    foreach (var item in errorList)
                    {
                        tw.WriteLine(item + "\n\r");
                    }
                    tw.Close();
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Holds the branch settings. Its constructor does all the reading; a failure anywhere
        /// stops reading at that point and leaves the message in error instead of throwing.
        /// </summary>
        public class infoBar
        {
            /// <summary>
            /// Credentials passed to sqlserverdal.Login. They start empty so the completeness check
            /// can compare them with string.Empty.
            /// </summary>
            public string username = "";
            public string password = "";
            public int Firmnr;
            public int Firmdnmnr;
            /// <summary>
            /// Central server host used to build every request URL; when it is empty, both
            /// RemoteProseding methods return at once.
            /// </summary>
            public string serverIp = "";
            /// <summary>
            /// Hyphen-separated hex MAC of a local adapter. It is sent as machine_id with the
            /// requests built here and as MACHINE_ID inside each uploaded document.
            /// </summary>
            public string machineId = "";
            /// <summary>
            /// Message of the exception that stopped the constructor; it stays empty when reading
            /// finished.
            /// </summary>
            public string error = "";
            public string TransType = "";
            /// <summary>
            /// Stays true unless the transfer setting contains the Gün Sonu text. False skips the
            /// BS_STORE_TRANSFER upload pass in both RemoteProseding methods.
            /// </summary>
            public bool TransSendType = true;
            /// <summary>
            /// Used in the BRANCH filter of the branch-message request and sent as Branch when a
            /// message is acknowledged.
            /// </summary>
            public int Branchnr;
            /// <summary>
            /// Chooses which double parsing path Recording takes.
            /// </summary>
            public bool winSeven;
            /// <summary>
            /// True makes key translation use the BS_STORE_MATCHING table; false uses the
            /// ORGLOGICREF columns of the card tables.
            /// </summary>
            public bool Matching;

            /// <summary>
            /// Values are read in a fixed order. Convert.ToInt32 throws on text that is not an
            /// integer, so a bad firm number leaves every later field at its default and only error
            /// shows what happened.
            /// </summary>
            public infoBar(string prgFolder)
            {
                try
                {
                    Ini.IniFile iniFile = new Ini.IniFile(prgFolder + "\\BarConfig.ini");
                    // These firm and period numbers go only to Login and to the completeness check
                    // below; table names use sqlserverdal.GetDefinition.FirmInfo instead.
                    Firmnr = Convert.ToInt32(iniFile.IniReadValue("Logo Firma Tanımı", "Firma No"));
                    Firmdnmnr = Convert.ToInt32(iniFile.IniReadValue("Logo Firma Tanımı", "Firma Dönem No"));
                    username = iniFile.IniReadValue("Logo Kullanıcı Ve Şifre", "Kullanıcı");
                    password = iniFile.IniReadValue("Logo Kullanıcı Ve Şifre", "Şifre");
                    serverIp = iniFile.IniReadValue("Başlangıç Bilgileri", "Sunucu Ip");
                    Branchnr = Convert.ToInt32(iniFile.IniReadValue("Başlangıç Bilgileri", "Mağaza Nosu"));
                    TransType = iniFile.IniReadValue("Başlangıç Bilgileri", "Çekme Şekli");
                    string ts = iniFile.IniReadValue("Başlangıç Bilgileri", "Merkeze Aktarım Şekli");
                    // This is a substring test, so any value that includes the text switches the
                    // per-run upload off.
                    if ((ts.Length != 0) && ts.Contains("Gün Sonu"))
                    {
                        TransSendType = false;
                    }
                    OperatingSystem os = Environment.OSVersion;
                    // Major and minor version are joined as text. For example, 6 and 1 give "6.1"
                    // and set the flag, while 10 and 0 give "10.0" and clear it.
                    winSeven = (os.Version.Major.ToString() + "." + os.Version.Minor.ToString()).Contains("6.1");

                    ts = iniFile.IniReadValue("Başlangıç Bilgileri", "Eşleşme Tablosu Kullanılacak");
                    // The value is folded with ToUpper before the substring test, so a lowercase
                    // answer also enables matching.
                    if ((ts.Length != 0) && ts.ToUpper().Contains("EVET"))
                    {
                        Matching = true;
                    }

                    machineId = iniFile.IniReadValue("Başlangıç Bilgileri", "Şube için Mac Adresi");
                    // If the configured MAC is not one of this machine's adapters, the first
                    // adapter from GetMyMacAddressList is used and written back to the ini, so
                    // later runs find a match. With no adapters, First throws and the message ends
                    // up in error.
                    if (!(from a in GetMyMacAddressList() where a == machineId select a).Contains(machineId))
                    {
                        machineId = (from a in GetMyMacAddressList() select a).First();
                        iniFile.IniWriteValue("Başlangıç Bilgileri", "Şube için Mac Adresi", machineId);
                    }
                    iniFile = null;
                    // Missing essentials only produce an informational event log entry with the
                    // password masked. The object stays usable and the ClassJson constructor still
                    // goes on to attempt the login.
                    if ((Firmnr == 0) || (Firmdnmnr == 0) || (username == string.Empty) || (serverIp == string.Empty) || (machineId == string.Empty))
                    {
                        Err.WriteEventLogEntry(DateTime.Now.ToString() + " Kontrol Ediniz!"
                            + "\r\nSunucu Ip: " + serverIp + "\r\nMac Addres: " + machineId + "\r\n"
                            + "Logo Kullanıcı: " + username + "\r\nLogo Pass: " + (string.IsNullOrEmpty(password) ? string.Empty : "****") + "\r\n"
                            + "Firma No: " + Firmnr + "\r\n"
                            + "logo Donem: " + Firmdnmnr,
                            System.Diagnostics.EventLogEntryType.Information);
                    }
                }
                catch (Exception ex)
                {
                    // Fields read before the failure keep their values; the later ones keep their
                    // defaults.
                    error = ex.Message;
                }
            }

            /// <summary>
            /// Lists every non-tunnel adapter that reports a physical address, each written as two
            /// uppercase hex digits per byte joined by hyphens. The order follows
            /// GetAllNetworkInterfaces, and the first entry is the fallback machineId.
            /// </summary>
            public string[] GetMyMacAddressList()
            {
                List<string> MacAddresslist = new List<string>();
                NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface ni in networkInterfaces)
                {
                    var physicalAddress = ni.GetPhysicalAddress();
                    if ((NetworkInterfaceType.Tunnel != ni.NetworkInterfaceType) && (!string.IsNullOrEmpty(physicalAddress.ToString())))
                    {
                        string macText = string.Join("-", (from z in ni.GetPhysicalAddress().GetAddressBytes() select z.ToString("X2")).ToArray());
                        MacAddresslist.Add(macText);
                    }
                }
                return MacAddresslist.ToArray();
            }

            private string GetMyMacAddress()
            {
                string MacAddress = "";
                NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface ni in networkInterfaces)
                {
                    var physicalAddress = ni.GetPhysicalAddress();
                    if ((NetworkInterfaceType.Tunnel != ni.NetworkInterfaceType) && (!string.IsNullOrEmpty(physicalAddress.ToString())))
                    {
                        string macText = string.Join("-", (from z in ni.GetPhysicalAddress().GetAddressBytes() select z.ToString("X2")).ToArray());
                        MacAddress += string.Format("{0}", macText);
                        break;
                    }
                }
                return MacAddress;
            }
        }

        /// <summary>
        /// The steps depend on each other in this order: the DAL definition supplies the ini
        /// folder, the ini supplies the login, and both createMyTables and SetDataShema need a
        /// logged-in connection. Exceptions from those two are not caught and leave the
        /// constructor.
        /// </summary>
        public ClassJson()
        {
            sqlserverdal = SqlServerDAL.GetInstance();
            // GetDefinition.Path is the folder that has to contain BarConfig.ini.
            info = new infoBar(sqlserverdal.GetDefinition.Path);
            if (sqlserverdal.Open())
            {
                isLogin = sqlserverdal.Login(info.username, info.password, info.Firmnr, info.Firmdnmnr);

                if (isLogin)
                {
                    // The result of createMyTables is not checked, so a failed seed insert still
                    // lets SetDataShema run.
                    createMyTables();
                    SetDataShema();
                }
            }
            // Covers both a failed Open and a rejected login. An informational entry is logged and
            // the DAL singleton is disposed.
            if (!isLogin)
            {
                Err.WriteEventLogEntry("MSSQL Sunucu ayarları yapılmamış veya hatalı.\r\nŞunuda kontrol ediniz:\r\nService 'in başlatıldığı kullanıcı için posmatik kurulumu, regedit 'te path 'i kontrol ediniz.",
                    System.Diagnostics.EventLogEntryType.Information);
                sqlserverdal.Dispose();
            }
        }

        /// <summary>
        /// Turns a JSON token into plain text by removing every double quote and trimming; for
        /// example, the string value " A1 " comes back as "A1". A missing key yields a null token,
        /// the dynamic ToString call then throws, and the result is an empty string.
        /// </summary>
        private string ParseSimple(dynamic json)
        {
            try
            {
                return json.ToString().Replace("\"", "").Trim();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds key=value pairs joined by &amp; in dictionary order; for example, progrestype
        /// _CLCARD and Date d give progrestype=_CLCARD&amp;Date=d. Values are not URL-encoded and a
        /// null value gives key=. An empty dictionary leaves result null, so Substring throws.
        /// </summary>
        string nameValuePair(Dictionary<string, object> list)
        {
            string result = null;

            foreach (KeyValuePair<string, object> kv in list)
            {
                result += kv.Key + "=" + kv.Value?.ToString() + "&";
            }
            // Drops the trailing & that the loop leaves after the last pair.
            return result.Substring(0, result.LastIndexOf("&"));
        }

        public JObject getMessage(string tboxIp, string progres, Dictionary<string, object> appParams)
        {
            string url;
            string myjson = null;

            url = string.Format("http://{0}/mobile/{1}?{2}", tboxIp, progres, nameValuePair(appParams));

            try
            {
                HttpWebRequest hreq = (HttpWebRequest)WebRequest.Create(url);
                // Lets the server send gzip or deflate bodies; HttpWebRequest inflates them before
                // ReadToEnd sees the text.
                hreq.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                using (HttpWebResponse hresp = (HttpWebResponse)hreq.GetResponse())
                {
                    using (StreamReader srm = new StreamReader(hresp.GetResponseStream()))
                    {
                        myjson = srm.ReadToEnd();
                        srm.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Err.WriteEventLogEntry("getMessage " + ex.Message, System.Diagnostics.EventLogEntryType.Information);
            }

            if (myjson != null)
            {
                return JObject.Parse(myjson);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts the \/Date(milliseconds)\/ form. It strips the wrapper and quotes, counts the
        /// milliseconds from the Unix epoch in UTC, converts to local time and keeps only the date.
        /// For 86400000 the UTC instant is midnight one day after the epoch; a zone west of UTC
        /// moves it back to the epoch day before the time is dropped.
        /// </summary>
        public static DateTime _parseTime(string json)
        {
            DateTime nvDate = new DateTime();
            json = json.Replace("\\/Date(", "").Replace(")\\/", "").Replace("\"", "");
            DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            dtDateTime = dtDateTime.AddMilliseconds(long.Parse(json));
            nvDate = dtDateTime.ToLocalTime();
            return new DateTime(nvDate.Year, nvDate.Month, nvDate.Day);
        }

        /// <summary>
        /// Layout for the dates that ourTable and RemoteProseding_Automatic send. In a custom
        /// format, "/" and ":" become the current culture's separators. RemoteProseding_Automatic
        /// likewise turns dots in the received date into slashes before calling parseDateLong.
        /// </summary>
        public string date_format_long = "MM/dd/yyyy HH:mm:ss";
        public string date_format_short = "MM/dd/yyyy";
        /// <summary>
        /// Parses with en-US rules, so the month comes before the day, then rebuilds the value
        /// without fractions of a second. An unparsable string throws FormatException.
        /// </summary>
        public DateTime parseDateLong(string dateTime)
        {
#pragma warning disable S4040 // Strings should be normalized to uppercase
            var provider = new CultureInfo("en-US").DateTimeFormat;
#pragma warning restore S4040 // Strings should be normalized to uppercase
            DateTime convertDate = DateTime.Parse(dateTime, provider);
            return new DateTime(convertDate.Year, convertDate.Month, convertDate.Day, convertDate.Hour, convertDate.Minute, convertDate.Second);
        }

        /// <summary>
        /// Parses the same way but keeps only the date part. Recording, Updating and RecordingToPos
        /// use it for every DateTime column, so any time of day in the incoming JSON is lost.
        /// </summary>
        public static DateTime parseDateShort(string dateTime)
        {
#pragma warning disable S4040 // Strings should be normalized to uppercase
            var provider = new CultureInfo("en-US").DateTimeFormat;
#pragma warning restore S4040 // Strings should be normalized to uppercase
            DateTime convertDate = DateTime.Parse(dateTime, provider);
            return new DateTime(convertDate.Year, convertDate.Month, convertDate.Day);
        }

        /// <summary>
        /// Posts the dictionary as JSON to /api/send/CreateOrder and returns the last non-null
        /// token value of the reply as text. Without a dictionary no request is made and "0" comes
        /// back. Network and parse errors also leave "0", which the upload pass treats as a
        /// failure.
        /// </summary>
        public string jsonPost(string tboxIp, Dictionary<string, object> dictionary)
        {
            string result = "0";
            if (dictionary != null)
            {
                string jsonPost = JsonConvert.SerializeObject(dictionary);
                string jsonResult = "";

                try
                {
                    HttpWebRequest hwreq = (HttpWebRequest)WebRequest.Create("HTTP://" + tboxIp + "/api/send/CreateOrder");
                    hwreq.ContentType = "application/json";
                    hwreq.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    hwreq.Accept = "application/json";
                    hwreq.Method = "POST";
                    hwreq.AllowWriteStreamBuffering = true;
                    // The request stream has to be closed before GetResponse so the body is
                    // complete. Close here ends both the writer and the stream underneath it.
                    using (StreamWriter swrm = new StreamWriter(hwreq.GetRequestStream()))
                    {
                        swrm.Write(jsonPost);
                        swrm.Flush();
                        swrm.Close();
                        using (StreamReader srm = new StreamReader(((HttpWebResponse)hwreq.GetResponse()).GetResponseStream()))
                        {
                            jsonResult = srm.ReadToEnd();
                        }
                    }
                    // Walks every token and overwrites result each time a token has a value, so
                    // property names count too. For {"result":"15"} the tokens are StartObject (no
                    // value), PropertyName "result" and String "15", giving "15". For {"ok":true}
                    // it gives "True", which Convert.ToInt32 in the caller rejects.
                    using (JsonTextReader reader = new JsonTextReader(new StringReader(jsonResult)))
                    {
                        while (reader.Read())
                        {
                            if (reader.Value != null)
                            {
                                result = reader.Value.ToString().Trim();
                            }
                        }
                        reader.Close();
                    }
                    hwreq = null;
                    jsonResult = null;
                }
                catch (Exception)
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Flattens one local document for upload. The result holds the header row of the period
        /// table named tblName keyed by column, plus MACHINE_ID, TABLE_NAME and one list of row
        /// dictionaries per child table keyed by the child's suffix. It returns null when the
        /// header is gone (after deleting its queue entries), when a child table has no rows, or
        /// when a reference could not be translated. jsonPost then sends nothing and the queue row
        /// gets status 2.
        /// </summary>
        public Dictionary<string, object> ourTable(int alref, string tblName, string machineId)
        {
            // Replaces DBNull according to the column type: strings become empty, numbers and byte
            // arrays become int 0, and other types keep DBNull. A present DateTime becomes text in
            // date_format_long, while a missing one becomes the current DateTime object itself,
            // which JsonConvert writes in its own layout.
            Func<DataColumn, DataRow, object> getValue = ((col, dr) =>
            {
                var Tmp = dr[col];
                if (col.DataType == typeof(string))
                {
                    if (DBNull.Value == Tmp)
                    {
                        Tmp = string.Empty;
                    }
                }
                else if (col.DataType == typeof(DateTime))
                {
                    if (DBNull.Value == Tmp)
                    {
                        Tmp = DateTime.Now;
                    }
                    else
                    {
                        Tmp = ((DateTime)Tmp).ToString(date_format_long);
                    }
                }
                else if (col.DataType == typeof(byte[]))
                {
                    if (DBNull.Value == Tmp)
                    {
                        Tmp = 0;
                    }
                }
                else if (col.DataType == typeof(double))
                {
                    if (DBNull.Value == Tmp)
                    {
                        Tmp = 0;
                    }
                }
                else if (col.DataType == typeof(short))
                {
                    if (DBNull.Value == Tmp)
                    {
                        Tmp = 0;
                    }
                }
                else if (col.DataType == typeof(int))
                {
                    if (DBNull.Value == Tmp)
                    {
                        Tmp = 0;
                    }
                }
                return Tmp;
            });

            // Returns the value to send for one column: getValue's result, except for reference
            // columns, which are swapped for the central key. A lookup result of 0 adds a message
            // to aErrorLst, and that message later makes ourTable return null. The casts expect
            // reference columns to be int and LINETYPE to be short; DBNull or another type throws
            // out of ourTable.
            Func<string, DataColumn, DataRow, List<string>, object> refValue = ((aTbl, aCol, aDr, aErrorLst) =>
            {

                // Reads the central key from the matching table by TABLENAME and local BRANCHID;
                // salesmen use the fixed name LG_SLSMAN instead of an enum name. The UNIQUE
                // (TABLENAME, BRANCHID) constraint from createMyTables allows at most one row, and
                // any miss or error gives 0.
                Func<enumTables?, int, bool, int> matchingRefCk = ((enumtable, BranchId, slsman) =>
                {
                    var lgTab = slsman ? "LG_SLSMAN" : enumtable.ToString();
                    var bs_stores = "BS_STORE_MATCHING_" + sqlserverdal.GetDefinition.FirmInfo.Firmnr;
                    var sqlCard = "SELECT TOP(1) CENTERID FROM " + bs_stores + " WITH (NOLOCK) WHERE TABLENAME='" + lgTab + "' AND BRANCHID=" + BranchId;
                    try
                    {
                        return (int)sqlserverdal.GetDataTable(sqlCard).Rows[0][0];
                    }
                    catch (Exception)
                    {
                        return 0;
                    }

                });

                // Reads the central key from the ORGLOGICREF column of the local card with this
                // LOGICALREF in the firm table. No row or a DBNull value makes the cast throw,
                // which gives 0.
                Func<enumTables, int, int> orgRefCk = ((enumtable, Logicalref) =>
                {
                    var sqlCard = "SELECT ORGLOGICREF FROM " + shortTable(enumtable.ToString(), false) + " WITH (NOLOCK) WHERE LOGICALREF=" + Logicalref;
                    try
                    {
                        return (int)sqlserverdal.GetDataTable(sqlCard).Rows[0][0];
                    }
                    catch
                    {
                        return 0;
                    }
                });
                // Same lookup for salesmen, but the table is DBNAME.dbo.LG_SLSMAN, whose name has
                // no firm number.
                Func<int, int> slsCk = ((Logicalref) =>
                 {
                     var dbName = sqlserverdal.GetDefinition.FirmInfo.DBNAME;
                     var sqlCard = "SELECT ORGLOGICREF FROM " + dbName + ".dbo.LG_SLSMAN WITH (NOLOCK) WHERE LOGICALREF=" + Logicalref;
                     try
                     {
                         return (int)sqlserverdal.GetDataTable(sqlCard).Rows[0][0];
                     }
                     catch
                     {
                         return 0;
                     }
                 });

                // Message template placeholders: {0} is the table, {1} the column, {2} the card
                // table and {3} the local key. The matching variant uses only {0} and {1};
                // string.Format ignores the extra arguments.
                var ErrStr = "";
                if (!info.Matching)
                {
                    ErrStr = "( {0} ) Tablosunda {1}'e atanacak {2} ORGLOGICREF değeri sifir, Şubede {2} LOGICALREF={3} kontrol ediniz, (çözüm ORGLOGICREF'e Merkezdeki refi ata) ";
                }
                else
                {
                    ErrStr = "( {0} ) Tablosunda {1}'e atanacak BS_STORE_MATCHING_" + sqlserverdal.GetDefinition.FirmInfo.Firmnr + " CENTERID değeri sifir veya tanımlanmamış, (çözüm BS_STORE_MATCHING_" + sqlserverdal.GetDefinition.FirmInfo.Firmnr + " BRANCHID ve CENTERID Kontrol ediniz) ";
                }

                var value = getValue(aCol, aDr);
                // Customer-type columns point to KSCARD in KSLINES and to CLCARD elsewhere. Unlike
                // BANKACCREF and SALESMANREF, a zero value is still looked up, and a 0 result is
                // reported as an error.
                if (aCol.ColumnName.Equals("CLIENTREF") || aCol.ColumnName.Equals("CLCARDREF") || aCol.ColumnName.Equals("CARDREF"))
                {
                    // aTbl is either the header table name or a child suffix. This branch is
                    // therefore taken only for KSLINES rows themselves, not for their CLFLINE or
                    // PAYTRANS children.
                    if (aTbl.Equals("KSLINES"))
                    {
                        if (!info.Matching)
                        {
                            value = orgRefCk(enumTables.KSCARD, (int)aDr[aCol]);
                        }
                        else
                        {
                            value = matchingRefCk(enumTables.KSCARD, (int)aDr[aCol], false);
                        }
                        if ((int)value == 0)
                        { aErrorLst.Add(string.Format(ErrStr, longTable(aTbl), aCol.ColumnName, enumTables.KSCARD.ToString(), (int)aDr[aCol])); }
                    }
                    else
                    {
                        if (!info.Matching)
                        {
                            value = orgRefCk(enumTables.CLCARD, (int)aDr[aCol]);
                        }
                        else
                        {
                            value = matchingRefCk(enumTables.CLCARD, (int)aDr[aCol], false);
                        }
                        if ((int)value == 0)
                        { aErrorLst.Add(string.Format(ErrStr, longTable(aTbl), aCol.ColumnName, enumTables.CLCARD.ToString(), (int)aDr[aCol])); }
                    }
                }
                // A zero bank account reference skips the lookup and is sent as it is.
                if (aCol.ColumnName.Equals("BANKACCREF") && ((int)aDr[aCol] != 0))
                {
                    if (!info.Matching)
                    {
                        value = orgRefCk(enumTables.BANKACC, (int)aDr[aCol]);
                    }
                    else
                    {
                        value = matchingRefCk(enumTables.BANKACC, (int)aDr[aCol], false);
                    }
                    if ((int)value == 0)
                    { aErrorLst.Add(string.Format(ErrStr, longTable(aTbl), aCol.ColumnName, enumTables.BANKACC.ToString(), (int)aDr[aCol])); }
                }
                // How STOCKREF is looked up depends on the row's LINETYPE: 0 goes through ITEMS, 2
                // through DECARDS (only when the key is nonzero), and 4 through SRVCARD. Any other
                // LINETYPE sends the raw value. A row that has STOCKREF must therefore also have a
                // LINETYPE column.
                if (aCol.ColumnName.Equals("STOCKREF"))
                {
                    if ((short)aDr["LINETYPE"] == 0)
                    {
                        if (!info.Matching)
                        {
                            value = orgRefCk(enumTables.ITEMS, (int)aDr[aCol]);
                        }
                        else
                        {
                            value = matchingRefCk(enumTables.ITEMS, (int)aDr[aCol], false);
                        }
                        if ((int)value == 0)
                        { aErrorLst.Add(string.Format(ErrStr, longTable(aTbl), aCol.ColumnName, enumTables.ITEMS.ToString(), (int)aDr[aCol])); }
                    }
                    if (((short)aDr["LINETYPE"] == 2) && ((int)aDr["STOCKREF"] != 0))
                    {
                        if (!info.Matching)
                        {
                            value = orgRefCk(enumTables.DECARDS, (int)aDr[aCol]);
                        }
                        else
                        {
                            value = matchingRefCk(enumTables.DECARDS, (int)aDr[aCol], false);
                        }
                        if ((int)value == 0)
                        { aErrorLst.Add(string.Format(ErrStr, longTable(aTbl), aCol.ColumnName, enumTables.DECARDS.ToString(), (int)aDr[aCol])); }
                    }
                    if ((short)aDr["LINETYPE"] == 4)
                    {
                        if (!info.Matching)
                        {
                            value = orgRefCk(enumTables.SRVCARD, (int)aDr[aCol]);
                        }
                        else
                        {
                            value = matchingRefCk(enumTables.SRVCARD, (int)aDr[aCol], false);
                        }
                        if ((int)value == 0)
                        { aErrorLst.Add(string.Format(ErrStr, longTable(aTbl), aCol.ColumnName, enumTables.SRVCARD.ToString(), (int)aDr[aCol])); }
                    }
                }
                // Zero salesman references are skipped. The matching path passes a null table
                // because matchingRefCk uses LG_SLSMAN when slsman is true.
                if (aCol.ColumnName.Equals("SALESMANREF") && ((int)aDr[aCol] != 0))
                {
                    if (!info.Matching)
                    {
                        value = slsCk((int)aDr[aCol]);
                    }
                    else
                    {
                        value = matchingRefCk(null, (int)aDr[aCol], true);
                    }
                    if ((int)value == 0)
                    { aErrorLst.Add(string.Format(ErrStr, longTable(aTbl), aCol.ColumnName, enumTables.BANKACC.ToString(), (int)aDr[aCol])); }
                }
                return value;
            });

            // The list always starts with these two heading lines. That is why later checks use
            // Count > 2 to mean at least one translation error.
            var errorList = new List<string>();
            errorList.Add("-- " + DateTime.Now.ToString());
            errorList.Add("-> Belge: " + longTable(tblName) + " ,Referans: " + alref.ToString());

            var isMake = true;
            // Reads the header by LOGICALREF. The loop below expects at most one row; a second row
            // would repeat the column names and Dictionary.Add would throw.
            var Sql = ("SELECT * FROM " + longTable(tblName) + " WITH (NOLOCK) WHERE LOGICALREF=" + alref);
            var dictionary = new Dictionary<string, object>();
            var dt = sqlserverdal.GetDataTable(Sql);

            foreach (DataRow dr in dt.Rows)
            {
                foreach (DataColumn col in dt.Columns)
                {
                    dictionary.Add(col.ColumnName, refValue(tblName, col, dr, errorList));
                }
            }
            // A queued reference whose header no longer exists is removed from BS_STORE_TRANSFER
            // here. The STATUS update in the upload pass then finds no row.
            if (dt.Rows.Count.Equals(0))
            {
                isMake = false;
                sqlserverdal.PutDataTable("DELETE FROM BS_STORE_TRANSFER WHERE TABLENAME=" + QuotedStr(tblName) + " AND REFERANSNR=" + alref);
                return null;
            }

            // These keys are added after the header columns, so a header column with either name
            // would make Add throw.
            dictionary.Add("MACHINE_ID", machineId);
            dictionary.Add("TABLE_NAME", tblName.Trim());
            //--------------------------------------------------
            short FTYPE = 0;
            if (tblName.Equals("INVOICE")) FTYPE = 4;
            if (tblName.Equals("CLFICHE")) FTYPE = 5;
            if (tblName.Equals("KSLINES")) FTYPE = 10;
            if (tblName.Equals("CSROLL")) FTYPE = 6;
            //-------------------------------------------------------------- INNER JOIN
            var innerJoineTables = new List<tblSel>();
            // Each document type adds its child queries here. Every child added must return rows,
            // because an empty one aborts the upload below. Optional children such as SLTRANS and
            // BSVISITLINE are added only after a query shows that rows exist.
            if (tblName.Equals("ORFICHE"))
            {
                innerJoineTables.Add(new tblSel(longTable("ORFLINE"), "ORDFICHEREF=" + alref));
            }
            if (tblName.Equals("STFICHE"))
            {
                var iocode = string.Empty;
                // When the slip's TRCODE is 25, only STLINE rows with IOCODE 3 are sent. The cast
                // needs TRCODE to be a smallint and the slip to exist.
                if ((short)sqlserverdal.GetDataTable("SELECT TRCODE FROM " + longTable("STFICHE") + " WHERE LOGICALREF=" + alref).Rows[0]["TRCODE"] == 25)
                {
                    iocode = "AND IOCODE=3";
                }
                innerJoineTables.Add(new tblSel(longTable("STLINE"), "STFICHEREF=" + alref + " " + iocode));
                // SLTRANS is added only when this query returns a positive LOGICALREF.
                if (sqlserverdal.SQLSingleReturnInt("SELECT LOGICALREF FROM " + longTable("SLTRANS") + " WHERE STFICHEREF=" + alref) > 0)
                {
                    innerJoineTables.Add(new tblSel(longTable("SLTRANS"), "STFICHEREF=" + alref));
                }
            }

            if (tblName.Equals("KSLINES"))
            {
                innerJoineTables.Add(new tblSel(longTable("CLFLINE"), "SOURCEFREF=" + alref + " AND MODULENR=" + FTYPE));
                innerJoineTables.Add(new tblSel(longTable("PAYTRANS"), "FICHEREF=" + alref + " AND MODULENR=" + FTYPE));
            }
            if (tblName.Equals("CLFICHE"))
            {
                // PAYTRANS for a CLFICHE is keyed by the first CLFLINE row's LOGICALREF, not by
                // the fiche itself. If no CLFLINE row exists, Rows[0] throws out of ourTable.
                var ficheRef = (int)sqlserverdal.GetDataTable("SELECT LOGICALREF FROM " + longTable("CLFLINE") + " WHERE SOURCEFREF=" + alref + " AND MODULENR=" + FTYPE).Rows[0][0];
                innerJoineTables.Add(new tblSel(longTable("CLFLINE"), "SOURCEFREF=" + alref + " AND MODULENR=" + FTYPE));
                innerJoineTables.Add(new tblSel(longTable("PAYTRANS"), "FICHEREF=" + ficheRef + " AND MODULENR=" + FTYPE));
            }

            if (tblName.Equals("INVOICE"))
            {
                // The invoice's stock slip supplies the key for the optional SLTRANS query.
                // Rows[0] throws when the invoice has no slip.
                var logicalref = (int)sqlserverdal.GetDataTable("SELECT LOGICALREF FROM " + longTable("STFICHE") + " WHERE INVOICEREF=" + alref).Rows[0][0];
                innerJoineTables.Add(new tblSel(longTable("STFICHE"), "INVOICEREF=" + alref));
                innerJoineTables.Add(new tblSel(longTable("STLINE"), "INVOICEREF=" + alref));
                innerJoineTables.Add(new tblSel(longTable("CLFLINE"), "SOURCEFREF=" + alref + " AND MODULENR=" + FTYPE));
                innerJoineTables.Add(new tblSel(longTable("PAYTRANS"), "FICHEREF=" + alref + " AND MODULENR=" + FTYPE));
                if (sqlserverdal.SQLSingleReturnInt("SELECT LOGICALREF FROM " + longTable("SLTRANS") + " WHERE STFICHEREF=" + logicalref) > 0)
                {
                    innerJoineTables.Add(new tblSel(longTable("SLTRANS"), "STFICHEREF=" + logicalref));
                }
            }

            if (tblName.Equals("CSROLL"))
            {
                // CSCARD rows are selected through CSTRANS, so only the cards used by this roll
                // are sent.
                innerJoineTables.Add(new tblSel(longTable("CSCARD"), "LOGICALREF IN (SELECT CSREF FROM " + longTable("CSTRANS") + " WITH (NOLOCK) WHERE ROLLREF=" + alref + ")"));
                innerJoineTables.Add(new tblSel(longTable("CSTRANS"), "ROLLREF=" + alref));
                innerJoineTables.Add(new tblSel(longTable("CLFLINE"), "SOURCEFREF=" + alref + " AND MODULENR=" + FTYPE));
                innerJoineTables.Add(new tblSel(longTable("PAYTRANS"), "FICHEREF=" + alref + " AND MODULENR=" + FTYPE));
            }
            if (tblName.Equals("BSVISIT"))
            {
                DataTable dt2 = null;
                // Errors here are swallowed, which simply leaves BSVISITLINE out of the document.
                try
                {
                    dt2 = sqlserverdal.GetDataTable("SELECT LOGICALREF FROM " + longTable("BSVISITLINE") + " WHERE BSVISITREF=" + alref);
                    if (dt2.Rows.Count > 0)
                    {
                        innerJoineTables.Add(new tblSel(longTable("BSVISITLINE"), "BSVISITREF=" + alref));
                    }
                }
                catch (Exception)
                {
                }
                if (dt2 != null)
                {
                    dt2 = null;
                }
            }

            if (isMake)
            {
                // Child queries run in the order they were added, and the loop stops at the first
                // empty one.
                for (int i = 0; i <= innerJoineTables.Count - 1; i++)
                {
                    var dicTemp = new List<Dictionary<string, object>>();
                    var dtInner = sqlserverdal.GetDataTable(innerJoineTables[i].toString());
                    // The child key is the text after the last underscore; for example,
                    // <db>.dbo.LG_<firm>_<period>_STLINE gives STLINE. The same text is passed to
                    // refValue as the table name.
                    var sonTablo = innerJoineTables[i].tblName.Substring(innerJoineTables[i].tblName.LastIndexOf("_") + 1);

                    foreach (DataRow dr in dtInner.Rows)
                    {
                        Dictionary<string, object> dictionaryInner = new Dictionary<string, object>();
                        foreach (DataColumn col in dtInner.Columns)
                        {
                            dictionaryInner.Add(col.ColumnName, refValue(sonTablo, col, dr, errorList));
                        }
                        dicTemp.Add(dictionaryInner);
                    }

                    // An empty child table sets isMake to false, and the method then returns null
                    // instead of a partial document.
                    if (dtInner.Rows.Count.Equals(0))
                    {
                        isMake = false;
                        break;
                    }

                    dictionary.Add(sonTablo, dicTemp);
                    dicTemp = null;
                    dtInner = null;
                }
            }

            // All translation errors of the document go into a single informational event log
            // entry, together with the two heading lines.
            if (errorList.Count > 2)
            {
                var strEvent = "";
                foreach (var item in errorList)
                {
                    strEvent += item + "\r\n";
                }
                Err.WriteEventLogEntry(strEvent, System.Diagnostics.EventLogEntryType.Information);
            }
            // A dictionary is returned only when every child table had rows and no reference
            // failed to translate.
            if ((isMake.Equals(false)) || (errorList.Count > 2))
            {
                return null;
            }
            else
            {
                return dictionary;
            }
        }

        /// <summary>
        /// Makes sure the three bookkeeping tables exist in the connection's current database, and
        /// seeds BS_STORE_MESSAGES when it has just been created. The database column of the array
        /// is empty, so OBJECT_ID receives names like .dbo.BS_STORE_TRANSFER, which SQL Server
        /// resolves in the current database. Returns false if a seed insert failed; creation errors
        /// throw to the constructor.
        /// </summary>
        private bool createMyTables()
        {
            string[,] thisTables = {
                { "", "BS_STORE_MESSAGES" }
                , { "", "BS_STORE_TRANSFER" }
                , { "", "" }
            };
            // The matching table name carries the firm number, so each firm gets its own mapping
            // table.
            thisTables[2, 1] = "BS_STORE_MATCHING_" + sqlserverdal.GetDefinition.FirmInfo.Firmnr;
            bool createTable = true;
            SqlCommand cmdtbl = new SqlCommand();
            cmdtbl.Connection = sqlserverdal.GetConnection();
            for (int i = 0; i < thisTables.GetLength(0); i++)
            {
                string cmdS = " IF OBJECT_ID (N'" + thisTables[i, 0] + ".dbo." + thisTables[i, 1] + "', N'U') IS NOT NULL"
                              + " SELECT 1 AS res ELSE SELECT 0 AS res;";
                cmdtbl.Parameters.Clear();
                cmdtbl.CommandText = cmdS;
                // The query returns 1 when the table exists and 0 when it has to be created.
                int reslt = (int)cmdtbl.ExecuteScalar();
                if (reslt == 0)
                {
                    if (thisTables[i, 1].Contains("BS_STORE_MESSAGES"))
                    {
                        // CONTENT is fixed-width nchar, so values read back are padded with spaces
                        // and RemoteProseding_Automatic trims them.
                        cmdtbl.CommandText = "CREATE TABLE " + thisTables[i, 0] + ".dbo." + thisTables[i, 1] + " (CONTENT nchar(30), STATUS nchar(15), DATE_ DATETIME, RECORDCOUNT int)";
                    }
                    if (thisTables[i, 1].Contains("BS_STORE_TRANSFER"))
                    {
                        // Queue of local documents to upload. REFERANSNR is the header LOGICALREF,
                        // TABLENAME is the period-table suffix given to ourTable, and the upload
                        // pass moves STATUS between 1, 2 and 3.
                        cmdtbl.CommandText = "CREATE TABLE " + thisTables[i, 0] + ".dbo." + thisTables[i, 1] + " (ID INTEGER IDENTITY (1,1) PRIMARY KEY, REFERANSNR INTEGER, TABLENAME NCHAR(25), STATUS integer)";
                    }
                    if (thisTables[i, 1].Contains("BS_STORE_MATCHING_" + sqlserverdal.GetDefinition.FirmInfo.Firmnr))
                    {
                        // The two UNIQUE constraints keep the mapping one-to-one per table: a
                        // local key maps to one central key and a central key to one local key, so
                        // a second matchingInsert for either one fails.
                        cmdtbl.CommandText = "CREATE TABLE " + thisTables[i, 0] + ".dbo.BS_STORE_MATCHING_" + sqlserverdal.GetDefinition.FirmInfo.Firmnr + " (ID INTEGER IDENTITY (1,1) PRIMARY KEY, TABLENAME [nvarchar](21) NULL, BRANCHID [int] NOT NULL, CONSTRAINT IMATCHING_1 UNIQUE ([TABLENAME], [BRANCHID] ),CONSTRAINT IMATCHING_2 UNIQUE ([TABLENAME], [CENTERID] ),CENTERID [int] NOT NULL)";
                    }
                    cmdtbl.ExecuteNonQuery();
                }

                // Seeding happens only in the run that creates the table, so rows deleted later
                // are not recreated.
                if (thisTables[i, 1].Contains("BS_STORE_MESSAGES"))
                {
                    // Each name becomes a CONTENT row, and RemoteProseding_Automatic sends one
                    // request per row with that name as progrestype.
                    List<string> BSTABLE = new List<string>
                    {
                        "_ITEMSFORDESCKTOP",
                        "_CLCARD",
                        "_ROUTE",
                        "_NEWS",
                        "_CAMPAIGN"
                    };

                    if (reslt == 0)
                    {
                        foreach (string item in BSTABLE)
                        {
                            try
                            {
                                cmdtbl.Parameters.Clear();
                                // Parameters are cleared and rebuilt for each row because the same
                                // command object is reused for every statement.
                                cmdtbl.CommandText = "INSERT INTO BS_STORE_MESSAGES (CONTENT, STATUS, DATE_, RECORDCOUNT) "
                                            + "VALUES (@CONTENT, @STATUS, @DATE_, @RECORDCOUNT)";
                                var param = new object[,]
                                {
                                                      {"@CONTENT",item},
                                                      {"@STATUS","RECEIPT"},
                                                      {"@DATE_",DateTime.Now},
                                                      {"@RECORDCOUNT", 0}
                                };
                                for (int m = 0; m < 4; m++)
                                {
                                    SqlParameter p = new SqlParameter((string)param[m, 0], param[m, 1]);
                                    cmdtbl.Parameters.Add(p);
                                }
                                cmdtbl.ExecuteNonQuery();
                            }
                            catch (Exception)
                            {
                                // A failed seed row only clears the return value; the remaining
                                // rows are still tried.
                                createTable = false;
                            }
                        }
                    }
                }
            }
            cmdtbl.Dispose();
            return createTable;
        }

        /// <summary>
        /// Runs one incremental pull and then one upload. For each BS_STORE_MESSAGES row it asks
        /// for records of that CONTENT type from the row's DATE_ on and stores them with
        /// tableInsertForChange. DATE_ moves to the server's date_ only when at least one record
        /// was committed. For CONTENT values that tableInsertForChange does not handle, nothing is
        /// committed and DATE_ does not move.
        /// </summary>
        public void RemoteProseding_Automatic()
        {
            string sqlCmd;
            if (string.IsNullOrEmpty(info.serverIp))
            {
                return;
            }
            // Ordering by STATUS only decides which type is fetched first.
            DataTable dt = sqlserverdal.GetDataTable("SELECT * FROM BS_STORE_MESSAGES ORDER BY STATUS");
            foreach (DataRow dr in dt.Rows)
            {
                string progressType = dr["CONTENT"].ToString().Trim();
                string status = dr["STATUS"].ToString().Trim();
                // The stored date goes out as text in date_format_long under the current culture.
                var sendDate = ((DateTime)dr["DATE_"]).ToString(date_format_long);
                string backDate = null;

                bool Checked = false;
                Dictionary<string, object> VerileriAl = new Dictionary<string, object>();
                // The mykey entry is part of every pull request; progrestype selects the record
                // type from the CONTENT column.
                VerileriAl.Add("mykey", "YOUR_API_KEY");
                VerileriAl.Add("progrestype", progressType);
                VerileriAl.Add("machine_id", info.machineId);
                VerileriAl.Add("Date", sendDate);
                JObject myObject = getMessage(info.serverIp, "getjsonresult", VerileriAl);

                if (myObject != null)
                {
                    // Dots in the returned date become slashes so parseDateLong can read it. A
                    // missing date_ gives an empty string, so the parse below throws and the catch
                    // leaves DATE_ unchanged.
                    backDate = ParseSimple(myObject["date_"]).Replace('.', '/');
                    // Data is cast to JArray and handed over whole; tableInsertForChange empties
                    // it once it is done.
                    Checked = tableInsertForChange(progressType, status, (JArray)myObject["Data"]);
                    myObject.RemoveAll();
                    myObject = null;
                }
                else
                {
                    Err.WriteEventLogEntry(DateTime.Now.ToString() + "\r\n Off-Line", System.Diagnostics.EventLogEntryType.Warning);
                }
                // Without a committed record, the same window is requested again on the next run.
                if (Checked)
                {
                    try
                    {
                        // DATE_ is written through a typed DateTime parameter, so only the parse
                        // depends on culture.
                        SqlParameter[] sqlPrm = new SqlParameter[] { new SqlParameter("@P2", SqlDbType.DateTime) { Value = parseDateLong(backDate) }, new SqlParameter("@P1", progressType) };
                        sqlserverdal.PutDataTable("UPDATE BS_STORE_MESSAGES SET DATE_=@P2 WHERE CONTENT=@P1", sqlPrm);
                        sqlPrm = null;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Upload pass. Rows with STATUS -1 or 3 are skipped, so rows left at 1 by an
            // interrupted run and rows marked 2 after a failure are retried on every run.
            if (info.TransSendType)
            {
                sqlCmd = "SELECT ID, REFERANSNR, TABLENAME, STATUS FROM BS_STORE_TRANSFER WITH (NOLOCK) WHERE NOT STATUS IN (-1,3)";
                // A database error anywhere in the loop ends the pass silently; rows not reached
                // wait for the next run.
                try
                {
                    foreach (DataRow dr in sqlserverdal.GetDataTable(sqlCmd).Rows)
                    {
                        int mid = (int)dr["ID"];
                        int mrefer = (int)dr["REFERANSNR"];
                        string mname = ((string)dr["TABLENAME"]).Trim();
                        // STATUS 1 is written before sending, so a row whose run stops part-way
                        // keeps 1.
                        sqlserverdal.PutDataTable("UPDATE BS_STORE_TRANSFER SET STATUS=1 WHERE ID = " + mid);
                        int sonuc = 0;
                        try
                        {
                            // ourTable returns null for a document it cannot build, jsonPost then
                            // returns "0", and the row is marked 2. Exceptions from either call,
                            // including a reply that Convert.ToInt32 cannot read, are logged and
                            // also end in status 2.
                            sonuc = Convert.ToInt32(jsonPost(info.serverIp, ourTable(mrefer, mname, info.machineId)));
                        }
                        catch (Exception ex)
                        {
                            Err.WriteEventLogEntry("-> Belge: " + mname + " ,Referans: " + mrefer + "\r\n" + ex.Message, System.Diagnostics.EventLogEntryType.Warning);
                        }
                        // Only a positive number from the server counts as accepted. It marks the
                        // row 3, which keeps it out of later selections.
                        if (sonuc > 0)
                        {
                            sqlserverdal.PutDataTable("UPDATE BS_STORE_TRANSFER SET STATUS=3 WHERE ID = " + mid);
                        }
                        else
                        {
                            sqlserverdal.PutDataTable("UPDATE BS_STORE_TRANSFER SET STATUS=2 WHERE ID = " + mid);
                        }
                    }
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Handles the messages the server addressed to this branch. It fetches every
        /// _BRANCHMESSAGES entry for info.Branchnr, groups the entries per table into a minihash,
        /// refreshes the referenced records through webPageProsecc and acknowledges each handled
        /// message with setBranchMessage. COMMAND -1 leads to a fetch without an ID filter; COMMAND
        /// 1 leads to a fetch limited to the referenced records. It then runs the same upload pass
        /// as RemoteProseding_Automatic.
        /// </summary>
        public void RemoteProseding_Manuel()
        {
            // Acknowledges one message by ID through setBranchMessage. It returns false only when
            // the reply's Data is "0". A failed request gives a null object, the indexer throws,
            // the catch swallows it and the result stays true. The callers here ignore the result.
            Func<int, bool> makeTransBranchMessage = (Id) =>
            {
                bool retVal = true;
                Dictionary<string, object> transBranchMessages = new Dictionary<string, object>();
                transBranchMessages.Add("Id", Id);
                transBranchMessages.Add("Branch", info.Branchnr);
                transBranchMessages.Add("machine_id", info.machineId);
                JObject myObject = getMessage(info.serverIp, "setBranchMessage", transBranchMessages);
                try
                {
                    if (ParseSimple(myObject["Data"]).Equals("0"))
                    {
                        retVal = false;
                    }
                    myObject = null;
                }
                catch { }
                return retVal;
            };

            // Collects REFERANSNR from the BS_BRANCH_CONTENT entries of message Id whose MESSAGEID
            // equals Id. For message 7 with entries {MESSAGEID 7, REFERANSNR 120} and {MESSAGEID
            // 7, REFERANSNR 121} the result is [120, 121]; a message with no such entries gives an
            // empty list.
            Func<JArray, int, List<int>> BranchMessage_REFERANSNR = (jarr, Id) =>
            {
                var rtrList = new List<int>();

                foreach (var item in
                          from myItem in jarr
                          where (int)myItem["ID"] == Id
                          select myItem)
                {
                    foreach (var item1 in from myItem1 in (JArray)item["BS_BRANCH_CONTENT"]
                                          where (int)myItem1["MESSAGEID"] == Id
                                          select myItem1)
                    {
                        rtrList.Add((int)item1["REFERANSNR"]);
                    }
                }
                return rtrList;
            };

            // Same walk as BranchMessage_REFERANSNR, but it returns the trimmed CODE values,
            // because price documents are selected by code.
            Func<JArray, int, List<string>> BranchMessage_CODE = (jarr, Id) =>
            {
                var returns = new List<string>();
                foreach (var item in
                       from myItem in jarr
                       where (int)myItem["ID"] == Id
                       select myItem)
                {
                    foreach (var item1 in from myItem1 in (JArray)item["BS_BRANCH_CONTENT"]
                                          where (int)myItem1["MESSAGEID"] == Id
                                          select myItem1)
                    {
                        returns.Add(((string)item1["CODE"]).Trim());
                    }
                }
                return returns;
            };

            // Remote Server İslemler
            Func<string, komut, dynamic, bool> webPageProsecc = ((TableName, Komut, Ids) =>
            {
                var isOffLine = false;
                //begin ITEMSFORDESCKTOP
                Dictionary<string, object> myMessageBox = new Dictionary<string, object>();
                // Date is the fixed beginDateTime, so these fetches are not limited by any stored
                // DATE_.
                myMessageBox.Add("mykey", "YOUR_API_KEY");
                myMessageBox.Add("machine_id", info.machineId);
                myMessageBox.Add("Date", beginDateTime);
                if (TableName.Contains("MATERIAL"))
                {
                    var queryStr = "";
                    myMessageBox.Add("progrestype", "_ITEMSFORDESCKTOP");
                    if (Komut == komut.Change)
                    {
                        foreach (var item in Ids)
                        {
                            // The dynamic Ids are cast one element at a time: ints for MATERIAL
                            // and CUSTOMER, strings for price documents. For [120, 121] the text
                            // "120,121," becomes "120,121" once the last comma is cut.
                            queryStr += (int)item + ",";
                        }
                        queryStr = queryStr.Substring(0, queryStr.LastIndexOf(","));
                        // The items filter names the ITEMS table explicitly, while the customer
                        // filter uses a bare LOGICALREF.
                        myMessageBox.Add("extraQuery", " AND ITEMS.LOGICALREF IN (" + queryStr + ")");
                    }
                    JObject myObject_ = getMessage(info.serverIp, "getjsonresult", myMessageBox);
                    if (myObject_ != null)
                    {
                        tableInsertForChange("_ITEMSFORDESCKTOP", " ", (JArray)myObject_["Data"]);
                    }
                    else
                    {
                        Err.WriteEventLogEntry(DateTime.Now.ToString() + "\r\n Off-Line", System.Diagnostics.EventLogEntryType.Warning);
                        isOffLine = true;
                    }
                }
                if (TableName.Contains("CUSTOMER"))
                {
                    var queryStr = "";
                    myMessageBox.Add("progrestype", "_CLCARD");
                    if (Komut == komut.Change)
                    {
                        foreach (var item in Ids)
                        {
                            queryStr += (int)item + ",";
                        }
                        queryStr = queryStr.Substring(0, queryStr.LastIndexOf(","));
                        myMessageBox.Add("extraQuery", " AND LOGICALREF IN (" + queryStr + ")");
                    }

                    JObject myObject_ = getMessage(info.serverIp, "getjsonresult", myMessageBox);
                    if (myObject_ != null)
                    {
                        tableInsertForChange("_CLCARD", " ", (JArray)myObject_["Data"]);
                    }
                    else
                    {
                        Err.WriteEventLogEntry(DateTime.Now.ToString() + "\r\n Off-Line", System.Diagnostics.EventLogEntryType.Warning);
                        isOffLine = true;
                    }
                }
                if (TableName.Contains("PRICECHANGEDOCUMENTS"))
                {
                    var queryStr = "";
                    myMessageBox.Add("progrestype", "_PRICEDOCUMENT");
                    if (Komut == komut.Change)
                    {
                        foreach (var item in Ids)
                        {
                            // Codes are joined into the IN list as they are.
                            queryStr += (string)item + ",";
                        }
                        queryStr = queryStr.Substring(0, queryStr.LastIndexOf(","));
                        myMessageBox.Add("extraQuery", " AND USER_DOC_NUMBER IN (" + queryStr + ")");
                    }

                    JObject myObject_ = getMessage(info.serverIp, "getjsonresult", myMessageBox);
                    if (myObject_ != null)
                    {
                        tableInsertForChange("_PRICEDOCUMENT", "", (JArray)myObject_["Data"]);
                    }
                    else
                    {
                        Err.WriteEventLogEntry(DateTime.Now.ToString() + "\r\n Off-Line", System.Diagnostics.EventLogEntryType.Warning);
                        isOffLine = true;
                    }
                }
                return isOffLine;
            });

            // None of the helper lambdas above has run before this check.
            if (string.IsNullOrEmpty(info.serverIp))
            {
                return;
            }
            // begin branch messages
            var myMessageBox = new Dictionary<string, object>();
            myMessageBox.Add("mykey", "YOUR_API_KEY");
            myMessageBox.Add("progrestype", "_BRANCHMESSAGES");
            myMessageBox.Add("machine_id", info.machineId);
            myMessageBox.Add("Date", beginDateTime);
            // extraQuery narrows the message list to this branch, and Date is the fixed
            // beginDateTime.
            myMessageBox.Add("extraQuery", " AND BRANCH=" + info.Branchnr);
            JObject myObject = getMessage(info.serverIp, "getjsonresult", myMessageBox);
            // No reply ends the method before the upload pass. RemoteProseding_Automatic, by
            // contrast, still uploads when a pull fails.
            if (myObject == null)
            {
                Err.WriteEventLogEntry(DateTime.Now.ToString() + "\r\n Off-Line", System.Diagnostics.EventLogEntryType.Warning);
                return;
            }
            //--------------------------------------------------
            minihash branchMessagesMaterial = new minihash("MATERIAL");
            var insertedMaterial = from aa in (JArray)myObject["Data"]
                                   where ((string)aa["TABLENAME"]).Contains("MATERIAL")
                                       && ((int)aa["COMMAND"]) == -1
                                   select aa;
            if (insertedMaterial != null)
            {
                if (insertedMaterial.Count() != 0)
                {
                    var inList = new List<int>();
                    foreach (JToken item1 in insertedMaterial)
                    {
                        inList.Add((int)item1["ID"]);
                    }
                    // Ids hold message IDs, not record keys; the record keys come later from
                    // BranchMessage_REFERANSNR.
                    branchMessagesMaterial.Ids = inList;
                    branchMessagesMaterial.full = true;
                }
                else
                {
                    var changeMaterial = from aa in (JArray)myObject["Data"]
                                         where ((string)aa["TABLENAME"]).Contains("MATERIAL")
                                             && ((int)aa["COMMAND"]) == 1
                                         select aa;
                    var inList = new List<int>();
                    foreach (var item1 in changeMaterial)
                    {
                        inList.Add((int)item1["ID"]);
                    }
                    branchMessagesMaterial.Ids = inList;
                }
            }
            // Customers follow the same rule: a full fetch when any COMMAND -1 message exists,
            // otherwise the COMMAND 1 messages.
            minihash branchMessagesCustomer = new minihash("CUSTOMER");
            var insertedCustomer = from aa in (JArray)myObject["Data"]
                                   where ((string)aa["TABLENAME"]).Contains("CUSTOMER")
                                       && ((int)aa["COMMAND"]) == -1
                                   select aa;
            if (insertedCustomer != null)
            {
                if (insertedCustomer.Count() != 0)
                {
                    var inList = new List<int>();
                    foreach (var item1 in insertedCustomer)
                    {
                        inList.Add((int)item1["ID"]);
                    }
                    branchMessagesCustomer.Ids = inList;
                    branchMessagesCustomer.full = true;
                }
                else
                {
                    var insertedCustomerChange = from aa in (JArray)myObject["Data"]
                                                 where ((string)aa["TABLENAME"]).Contains("CUSTOMER")
                                                     && ((int)aa["COMMAND"]) == 1
                                                 select aa;
                    var inList = new List<int>();
                    foreach (var item1 in insertedCustomerChange)
                    {
                        inList.Add((int)item1["ID"]);
                    }
                    branchMessagesCustomer.Ids = inList;
                }
            }
            // Price documents collect only COMMAND 1 messages, so full stays false and they always
            // take the Change path keyed by CODE.
            minihash branchMessagesPriceChangeDoc = new minihash("PRICECHANGEDOCUMENTS");
            var insertedPriceChangeDoc = from aa in (JArray)myObject["Data"]
                                         where ((string)aa["TABLENAME"]).Contains("PRICECHANGEDOCUMENTS")
                                             && ((int)aa["COMMAND"]) == 1
                                         select aa;
            var inListPriceCh = new List<int>();
            foreach (var item in insertedPriceChangeDoc)
            {
                inListPriceCh.Add((int)item["ID"]);
            }
            branchMessagesPriceChangeDoc.Ids = inListPriceCh;
            // son olarak
            var allTable = new List<minihash>();
            allTable.Add(branchMessagesCustomer);
            allTable.Add(branchMessagesMaterial);
            allTable.Add(branchMessagesPriceChangeDoc);
            foreach (var item in allTable)
            {
                if (item.tableName.Equals("MATERIAL"))
                {
                    if (item.Ids != null)
                    {
                        if (item.Ids.Count() != 0)
                        {
                            // Change mode sends one request per message. A message whose content
                            // list is empty is neither fetched nor acknowledged.
                            if (!item.full)
                            {
                                foreach (var item1 in item.Ids)
                                {
                                    var get = BranchMessage_REFERANSNR((JArray)myObject["Data"], item1);
                                    if (get.Count != 0)
                                    {
                                        // webPageProsecc returns true when offline, so a message
                                        // is acknowledged only after the server replied.
                                        if (!webPageProsecc(item.tableName, komut.Change, get))
                                        {
                                            makeTransBranchMessage(item1);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Full mode sends one request for the table and, if the server
                                // replied, acknowledges every collected full-fetch message.
                                if (!webPageProsecc(item.tableName, komut.Full, null))
                                {
                                    foreach (var item1 in item.Ids)
                                    {
                                        makeTransBranchMessage(item1);
                                    }
                                }
                            }
                        }
                    }
                }
                if (item.tableName.Equals("CUSTOMER"))
                {
                    if (item.Ids != null)
                    {
                        if (item.Ids.Count() != 0)
                        {
                            if (!item.full)
                            {
                                foreach (var item1 in item.Ids)
                                {
                                    var get = BranchMessage_REFERANSNR((JArray)myObject["Data"], item1);
                                    if (get.Count != 0)
                                    {
                                        if (!webPageProsecc(item.tableName, komut.Change, get))
                                        {
                                            makeTransBranchMessage(item1);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (!webPageProsecc(item.tableName, komut.Full, null))
                                {
                                    foreach (var item1 in item.Ids)
                                    {
                                        makeTransBranchMessage(item1);
                                    }
                                }
                            }
                        }
                    }
                }
                if (item.tableName.Equals("PRICECHANGEDOCUMENTS"))
                {
                    if (item.Ids != null)
                    {
                        if (item.Ids.Count() != 0)
                        {
                            if (!item.full)
                            {
                                foreach (var item1 in item.Ids)
                                {
                                    // Price documents are selected by their CODE values instead of
                                    // REFERANSNR.
                                    var get = BranchMessage_CODE((JArray)myObject["Data"], item1);
                                    if (get.Count != 0)
                                    {
                                        if (!webPageProsecc(item.tableName, komut.Change, get))
                                        {
                                            makeTransBranchMessage(item1);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (!webPageProsecc(item.tableName, komut.Full, null))
                                {
                                    foreach (var item1 in item.Ids)
                                    {
                                        makeTransBranchMessage(item1);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // end branch messages
            if (info.TransSendType)
            {
                // Same upload pass as in RemoteProseding_Automatic: rows with STATUS -1 or 3 are
                // skipped, each row is marked 1 before sending, then 3 on a positive reply and 2
                // otherwise.
                var sqlCmd = "SELECT ID, REFERANSNR, TABLENAME, STATUS FROM BS_STORE_TRANSFER WITH (NOLOCK) WHERE NOT STATUS IN (-1,3)";
                try
                {
                    foreach (DataRow dr in sqlserverdal.GetDataTable(sqlCmd).Rows)
                    {
                        int mid = (int)dr["ID"];
                        int mrefer = (int)dr["REFERANSNR"];
                        string mname = ((string)dr["TABLENAME"]).Trim();
                        sqlserverdal.PutDataTable("UPDATE BS_STORE_TRANSFER SET STATUS=1 WHERE ID = " + mid);
                        int sonuc = 0;
                        try
                        {
                            sonuc = Convert.ToInt32(jsonPost(info.serverIp, ourTable(mrefer, mname, info.machineId)));
                        }
                        catch (Exception ex)
                        {
                            Err.WriteEventLogEntry("-> Belge: " + mname + " ,Referans: " + mrefer + "\r\n" + ex.Message, System.Diagnostics.EventLogEntryType.Warning);
                        }
                        if (sonuc > 0)
                        {
                            sqlserverdal.PutDataTable("UPDATE BS_STORE_TRANSFER SET STATUS=3 WHERE ID = " + mid);
                        }
                        else
                        {
                            sqlserverdal.PutDataTable("UPDATE BS_STORE_TRANSFER SET STATUS=2 WHERE ID = " + mid);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Rounds to digits decimals by reading the number's text in the current culture. If the
        /// text has no CurrencyDecimalSeparator, or no more than digits decimals, the number comes
        /// back unchanged. When the first dropped digit is 5, the text is cut after digits decimals
        /// and one unit of the last kept place is added; otherwise Math.Round with its default
        /// to-even rule is used.
        /// </summary>
        public double RoundToNearest(double number, int digits)
        {
            CultureInfo cultureInfo = CultureInfo.CurrentCulture;
            string numberText = Convert.ToString(number);
            int decimalSeparatorIndex = numberText.LastIndexOf(cultureInfo.NumberFormat.CurrencyDecimalSeparator);
            if ((((numberText.Length - (decimalSeparatorIndex + 1)) <= digits) | (decimalSeparatorIndex == -1)))
            {
                return number;
            }
            // Example with a dot separator and digits 5: 1.234565 has six decimals and the digit
            // after the fifth is 5, so 1.23456 + 0.00001 gives 1.23457. For 2.123456 the digit is
            // 6 and Math.Round gives 2.12346.
            int nextDigit = Convert.ToInt32(numberText.Substring(decimalSeparatorIndex + digits + 1, 1));
            double result;
            double wholeNumber = Convert.ToDouble(numberText.Substring(0, decimalSeparatorIndex + digits + 1));
            if (nextDigit == 5)
            {
                result = wholeNumber + (1 / Math.Pow(10, digits));
            }
            else
            {
                result = Math.Round(number, digits);
            }
            return result;
        }

        /// <summary>
        /// Inserts one JSON object as a row of the named POSDB table. The column list comes from a
        /// live SELECT TOP 1, so the schema is known even when the table has no rows. Every column,
        /// LOGICALREF included, is filled from the JSON key of the same name. Returns the affected
        /// row count, or -1 after logging and setting ErrMsg. It joins the caller's transaction but
        /// never commits or rolls back.
        /// </summary>
        public int RecordingToPos(SqlConnection db, SqlTransaction transaction, enumTablesForPos enumtable, JObject jtoken, out string ErrMsg)
        {
            var fieldName = string.Empty;
            var valueName = string.Empty;
            ErrMsg = string.Empty;
            int x = 0;
            SqlCommand myCommand = new SqlCommand();
            myCommand.Connection = db;
            myCommand.Transaction = transaction;
            // Returns null on error; the Columns access below then throws and the method returns
            // -1.
            Func<DataTable> getPosColumns = () =>
            {
                string sql = "SELECT TOP 1 * FROM POSDB.dbo." + enumtable.ToString() + " WITH (NOLOCK) ";
                var dtTable = new DataTable(enumtable.ToString());
                try
                {
                    dtTable.Load(new SqlCommand(sql, db, transaction).ExecuteReader());
                    return dtTable;
                }
                catch (Exception)
                {
                    return null;
                }
            };

            try
            {
                foreach (DataColumn col in getPosColumns().Columns)
                {
                    fieldName += col.ColumnName + ",";
                    valueName += "@" + col.ColumnName + ",";
                    object myData = null;
                    try
                    {
                        // Values are converted by column type. A literal null becomes an empty
                        // string, DateTime text goes through parseDateShort, doubles are parsed
                        // with invariant culture and rounded to five decimals, and byte arrays are
                        // Base64. Short and every other type go through Convert.ToInt16 or
                        // ToInt32, so text such as 12.5 fails there and falls back to 0.
                        if (col.DataType == typeof(string))
                        {
                            myData = ParseSimple(jtoken[col.ColumnName]).ToLower() == "null" ? string.Empty : ParseSimple(jtoken[col.ColumnName]);
                        }
                        else if (col.DataType == typeof(DateTime))
                        {
                            try
                            {
                                myData = (ParseSimple(jtoken[col.ColumnName]) == string.Empty
                                            || ParseSimple(jtoken[col.ColumnName]).ToLower() == "null") ? new DateTime(1970, 1, 1) : parseDateShort(ParseSimple(jtoken[col.ColumnName]));
                            }
                            catch
                            {
                                myData = new DateTime(1970, 1, 1);
                            }
                        }
                        else if (col.DataType == typeof(double))
                        {
                            myData = RoundToNearest(double.Parse(ParseSimple(jtoken[col.ColumnName]) == string.Empty ? "0" : ParseSimple(jtoken[col.ColumnName]), NumberStyles.Float, CultureInfo.InvariantCulture), 5);
                        }
                        else if (col.DataType == typeof(byte[]))
                        {
                            // Empty text becomes "0", which FromBase64String rejects, so an empty
                            // byte-array value falls through to the default below.
                            myData = Convert.FromBase64String(ParseSimple(jtoken[col.ColumnName]) == string.Empty ? "0" : ParseSimple(jtoken[col.ColumnName]));
                        }
                        else if (col.DataType == typeof(short))
                        {
                            myData = Convert.ToInt16(ParseSimple(jtoken[col.ColumnName]) == string.Empty ? "0" : ParseSimple(jtoken[col.ColumnName]));
                        }
                        else
                        {
                            myData = Convert.ToInt32(ParseSimple(jtoken[col.ColumnName]) == string.Empty ? "0" : ParseSimple(jtoken[col.ColumnName]));
                        }
                    }
                    catch { }
                    // A conversion failure leaves myData null, and the column gets a type default;
                    // byte arrays and doubles get int 0.
                    if (myData == null)
                    {
                        if (col.DataType == typeof(string)) myData = string.Empty;
                        else if (col.DataType == typeof(DateTime)) myData = new DateTime(1970, 1, 1);
                        else if (col.DataType == typeof(double)) myData = 0;
                        else if (col.DataType == typeof(byte[])) myData = 0;
                        else if (col.DataType == typeof(short)) myData = 0;
                        else myData = 0;
                    }
                    // The Unix-epoch DateTime is the marker for a missing date and is sent as
                    // DBNull.
                    myCommand.Parameters.Add(new SqlParameter()
                    {
                        ParameterName = "@" + col.ColumnName,
                        Value = (myData.GetType() == typeof(DateTime) && ((DateTime)myData) == new DateTime(1970, 1, 1)) ? DBNull.Value : myData
                    });
                }
                // The trailing commas are cut; a table with no columns would make Substring throw
                // and end in -1.
                fieldName = fieldName.Substring(0, fieldName.LastIndexOf(","));
                valueName = valueName.Substring(0, valueName.LastIndexOf(","));
                myCommand.CommandText = "INSERT INTO POSDB.dbo." + enumtable.ToString() + " (" + fieldName + ") "
                                        + " VALUES (" + valueName + ") ";
                x = myCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                ErrMsg = DateTime.Now.ToString() + "\r\n " + ("Tablo => INSERT POSDB.dbo." + enumtable.ToString() + " Hata : " + ex.Message);
                Err.WriteEventLogEntry(ErrMsg, System.Diagnostics.EventLogEntryType.Warning);
                x = -1;
            }
            finally
            {
                GC.Collect();
            }
            return x;
        }

        /// <summary>
        /// Inserts one JSON object into the firm table for enumtable and returns the new LOGICALREF
        /// from SCOPE_IDENTITY, or -1 after logging and filling ErrMsg. The column list comes from
        /// objDataSet.Tables[(int)enumtable], which relies on SetDataShema having added the tables
        /// in enum order. LOGICALREF is left out so the database assigns it, while ORGLOGICREF is
        /// inserted from the JSON like any other column.
        /// </summary>
        public int Recording(SqlConnection db, SqlTransaction transaction, enumTables enumtable, JObject jtoken, out string ErrMsg)
        {
            var fieldName = string.Empty;
            var valueName = string.Empty;
            ErrMsg = string.Empty;
            int x = 0;
            SqlCommand myCommand = new SqlCommand();
            myCommand.Connection = db;
            myCommand.Transaction = transaction;
            try
            {
                foreach (DataColumn col in objDataSet.Tables[(int)enumtable].Columns)
                {
                    if (!col.ColumnName.Equals("LOGICALREF"))
                    {
                        fieldName += col.ColumnName + ",";
                        valueName += "@" + col.ColumnName + ",";
                        object myData = null;
                        try
                        {
                            if (col.DataType == typeof(string))
                            {
                                myData = ParseSimple(jtoken[col.ColumnName]).ToLower() == "null" ? string.Empty : ParseSimple(jtoken[col.ColumnName]);
                            }
                            else if (col.DataType == typeof(DateTime))
                            {
                                try
                                {
                                    myData = (ParseSimple(jtoken[col.ColumnName]) == string.Empty
                                                || ParseSimple(jtoken[col.ColumnName]).ToLower() == "null")
                                                ? new DateTime(1970, 1, 1)
                                                : parseDateShort(ParseSimple(jtoken[col.ColumnName]));
                                }
                                catch
                                {
                                    myData = new DateTime(1970, 1, 1);
                                }
                            }
                            else if (col.DataType == typeof(double))
                            {
                                // With winSeven false, the text is parsed with the current culture
                                // and not rounded. With winSeven true, it is parsed with invariant
                                // culture and rounded to five decimals by RoundToNearest.
                                if (!info.winSeven)
                                {
                                    myData = ParseSimple(jtoken[col.ColumnName]) == string.Empty ? 0 : double.Parse(ParseSimple(jtoken[col.ColumnName]));
                                }
                                else
                                {
                                    myData = RoundToNearest(double.Parse(ParseSimple(jtoken[col.ColumnName]) == string.Empty ? "0" : ParseSimple(jtoken[col.ColumnName]), NumberStyles.Float, CultureInfo.InvariantCulture), 5);
                                }
                            }
                            else if (col.DataType == typeof(byte[]))
                            {
                                myData = Convert.FromBase64String(ParseSimple(jtoken[col.ColumnName]) == string.Empty ? "0" : ParseSimple(jtoken[col.ColumnName]));
                            }
                            else if (col.DataType == typeof(short))
                            {
                                myData = Convert.ToInt16(ParseSimple(jtoken[col.ColumnName]) == string.Empty ? "0" : ParseSimple(jtoken[col.ColumnName]));
                            }
                            else
                            {
                                myData = Convert.ToInt32(ParseSimple(jtoken[col.ColumnName]) == string.Empty ? "0" : ParseSimple(jtoken[col.ColumnName]));
                            }
                        }
                        catch { }
                        if (myData == null)
                        {
                            if (col.DataType == typeof(string)) myData = string.Empty;
                            else if (col.DataType == typeof(DateTime)) myData = new DateTime(1970, 1, 1);
                            else if (col.DataType == typeof(double)) myData = 0;
                            else if (col.DataType == typeof(byte[])) myData = 0;
                            else if (col.DataType == typeof(short)) myData = 0;
                            else myData = 0;
                        }
                        myCommand.Parameters.Add(new SqlParameter()
                        {
                            ParameterName = "@" + col.ColumnName,
                            Value = (myData.GetType() == typeof(DateTime) && ((DateTime)myData) == new DateTime(1970, 1, 1)) ? DBNull.Value : myData
                        });
                    }
                }
                fieldName = fieldName.Substring(0, fieldName.LastIndexOf(","));
                valueName = valueName.Substring(0, valueName.LastIndexOf(","));
                // The INSERT and SELECT SCOPE_IDENTITY() run as one batch, so the identity that is
                // read belongs to this insert.
                myCommand.CommandText = "INSERT INTO " + shortTable(enumtable.ToString(), false) + " (" + fieldName + ") "
                                        + " VALUES (" + valueName + ") SELECT SCOPE_IDENTITY()";
                x = Convert.ToInt32(myCommand.ExecuteScalar());
            }
            catch (Exception ex)
            {
                ErrMsg = DateTime.Now.ToString() + "\r\n " + ("Tablo => INSERT " + shortTable(enumtable.ToString(), false) + " Hata : " + ex.Message);
                Err.WriteEventLogEntry(ErrMsg, System.Diagnostics.EventLogEntryType.Warning);
                x = -1;
            }
            finally
            {
                GC.Collect();
            }
            return x;
        }

        /// <summary>
        /// Updates the row with LOGICALREF = Lref in the firm table, using every cached schema
        /// column except LOGICALREF, ORGLOGICREF and the names in atla, with the same conversions
        /// as Recording. Because ORGLOGICREF is skipped, the central link set on insert is not
        /// changed here. Returns true when at least one row changed; on error it fills ErrMsg and
        /// returns false without writing to the event log.
        /// </summary>
        public bool Updating(SqlConnection db, SqlTransaction transaction, enumTables enumtable, JObject jtoken, int Lref, string[] atla, out string ErrMsg)
        {
            var Commands = string.Empty;
            ErrMsg = string.Empty;
            SqlCommand myCommand = new SqlCommand();
            myCommand.Connection = db;
            myCommand.Transaction = transaction;
            try
            {
                foreach (DataColumn col in objDataSet.Tables[(int)enumtable].Columns)
                {
                    if (!(col.ColumnName.Equals("LOGICALREF") || col.ColumnName.Equals("ORGLOGICREF")))
                    {
                        if ((atla == null) || !atla.Contains(col.ColumnName))
                        {
                            Commands += col.ColumnName + "=@" + col.ColumnName + ",";
                            object myData = null;
                            try
                            {
                                if (col.DataType == typeof(string))
                                {
                                    // Not null olursa hata veriyor..
                                    myData = ParseSimple(jtoken[col.ColumnName]).ToLower() == "null"
                                                ? string.Empty
                                                : ParseSimple(jtoken[col.ColumnName]);
                                }
                                else if (col.DataType == typeof(DateTime))
                                {
                                    try
                                    {
                                        myData = (ParseSimple(jtoken[col.ColumnName]) == string.Empty
                                                    || ParseSimple(jtoken[col.ColumnName]).ToLower() == "null")
                                                    ? new DateTime(1970, 1, 1)
                                                    : parseDateShort(ParseSimple(jtoken[col.ColumnName]));
                                    }
                                    catch
                                    {
                                        myData = new DateTime(1970, 1, 1);
                                    }
                                }
                                else if (col.DataType == typeof(double))
                                {
                                    // Doubles always take the invariant-culture path with
                                    // five-decimal rounding here, whatever winSeven says.
                                    myData = RoundToNearest(double.Parse(ParseSimple(jtoken[col.ColumnName]) == string.Empty ? "0" : ParseSimple(jtoken[col.ColumnName]),
                                        NumberStyles.Float, CultureInfo.InvariantCulture), 5);
                                }
                                else if (col.DataType == typeof(byte[]))
                                {
                                    myData = Convert.FromBase64String(ParseSimple(jtoken[col.ColumnName]) == string.Empty ? "0" : ParseSimple(jtoken[col.ColumnName]));
                                }
                                else if (col.DataType == typeof(short))
                                {
                                    myData = Convert.ToInt16(ParseSimple(jtoken[col.ColumnName]) == string.Empty ? "0" : ParseSimple(jtoken[col.ColumnName]));
                                }
                                else
                                {
                                    myData = Convert.ToInt32(ParseSimple(jtoken[col.ColumnName]) == string.Empty ? "0" : ParseSimple(jtoken[col.ColumnName]));
                                }
                            }
                            catch { }
                            if (myData == null)
                            {
                                if (col.DataType == typeof(string)) myData = string.Empty;
                                else if (col.DataType == typeof(DateTime)) myData = new DateTime(1970, 1, 1);
                                else if (col.DataType == typeof(double)) myData = 0;
                                else if (col.DataType == typeof(byte[])) myData = 0;
                                else if (col.DataType == typeof(short)) myData = 0;
                                else myData = 0;
                            }
                            myCommand.Parameters.Add(new SqlParameter()
                            {
                                ParameterName = "@" + col.ColumnName
                                ,
                                Value = (myData.GetType() == typeof(DateTime) && ((DateTime)myData) == new DateTime(1970, 1, 1)) ? DBNull.Value : myData
                            });
                        }
                    }
                }
                // If every column was skipped, Commands is empty, Substring(0, -1) throws, and the
                // method returns false.
                Commands = Commands.Substring(0, Commands.LastIndexOf(","));
                myCommand.CommandText = ("UPDATE " + shortTable(enumtable.ToString(), false) + " SET " + Commands + " WHERE LOGICALREF=" + Lref);
                return myCommand.ExecuteNonQuery() > 0;
            }
            catch (Exception ex)
            {
                ErrMsg = ("Tablo => UPDATE " + shortTable(enumtable.ToString(), false) + " Hata : " + ex.Message);
                return false;
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Member names are the POSDB table names that RecordingToPos writes to.
        /// </summary>
        public enum enumTablesForPos
        {
            BS_PRICE_TRAN_HEADRES,
            BS_PRICE_TRAN_LINES,
        }

        /// <summary>
        /// Each name is a firm-table suffix for shortTable and the TABLENAME stored in the matching
        /// table. The numeric value is also the index of the member's cached schema in objDataSet,
        /// so the members have to stay contiguous from 0 and SetDataShema has to load every one.
        /// </summary>
        public enum enumTables
        {
            ITEMS,//0
            PRCLIST,
            UNITBARCODE,
            ITMUNITA,
            INVDEF,
            DEFNFLDSCARDV,
            PRCLSTDIV,
            DECARDS,
            CLCARD,
            KSCARD,//9
            BANKACC,//10
            CAMPAIGN,
            CMPGNLINE,
            ROUTE,
            ROUTETRS,
            PAYPLANS,
            SRVCARD,
        }

        /// <summary>
        /// Builds the firm-level table name &lt;DBNAME&gt;.dbo.LG_&lt;firm&gt;_&lt;name&gt;. With
        /// Prefix, the bare name is appended after a space as an alias; for example, ITEMS gives
        /// &lt;DBNAME&gt;.dbo.LG_&lt;firm&gt;_ITEMS ITEMS.
        /// </summary>
        public string shortTable(string TableName, bool Prefix)
        {
            var dbName = sqlserverdal.GetDefinition.FirmInfo.DBNAME;
            var retVal = string.Format("{0}.dbo.LG_{1}_{2}", dbName, sqlserverdal.GetDefinition.FirmInfo.Firmnr, TableName);
            if (Prefix) retVal = retVal + ' ' + TableName;
            return retVal;
        }

        /// <summary>
        /// Builds the period-level name
        /// &lt;DBNAME&gt;.dbo.LG_&lt;firm&gt;_&lt;period&gt;_&lt;name&gt; used for documents and
        /// their lines. ourTable later takes the text after the last underscore back out as the
        /// child key.
        /// </summary>
        public string longTable(string TableName)
        {
            var dbName = sqlserverdal.GetDefinition.FirmInfo.DBNAME;
            var retVal = string.Format("{0}.dbo.LG_{1}_{2}_{3}", dbName, sqlserverdal.GetDefinition.FirmInfo.Firmnr, sqlserverdal.GetDefinition.FirmInfo.Firmdnmnr, TableName);
            return retVal;
        }

        /// <summary>
        /// Loads the column metadata of every enumTables member into objDataSet by querying
        /// LOGICALREF = 0, which returns the columns even when no row matches. Tables are added in
        /// enum value order, so Tables[(int)member] finds each one. A second call would add tables
        /// with the same names, and Tables.Add would throw. It returns 1 whenever it finishes.
        /// </summary>
        public int SetDataShema()
        {
            foreach (enumTables objTab in Enum.GetValues(typeof(enumTables)))
            {
                var getTablo = "SELECT * FROM " + shortTable(objTab.ToString(), false) + " WITH (NOLOCK) WHERE LOGICALREF=0 ";
                DataTable tmpDt = new DataTable(objTab.ToString());
                tmpDt.Load(new SqlCommand(getTablo, sqlserverdal.GetConnection()).ExecuteReader());
                objDataSet.Tables.Add(tmpDt);
            }
            return 1;
        }

        /// <summary>
        /// Schema-only cache filled by SetDataShema; Recording and Updating read column names and
        /// types from it.
        /// </summary>
        public DataSet objDataSet = new DataSet();
        /// <summary>
        /// Wraps text in single quotes and doubles any inner quote for use as an SQL literal; for
        /// example, AB'C becomes 'AB''C'. Null becomes ''.
        /// </summary>
        public string QuotedStr(string tmpStr)
        {
            return "'" + (tmpStr ?? string.Empty).Replace("'", "''") + "'";
        }
        /// <summary>
        /// One child query for ourTable: a full table name and a WHERE clause.
        /// </summary>
        private class tblSel
        {
            public tblSel() { }
            public tblSel(string aTablo, string aWhere)
            {
                this.tblName = aTablo;
                this.where = aWhere;
            }
            /// <summary>
            /// This lowercase toString builds the SELECT statement; the inherited ToString does
            /// not, so callers use this one.
            /// </summary>
            public string toString()
            {
                this.Sql = "SELECT * FROM " + this.tblName + " WITH (NOLOCK) WHERE " + this.where;
                return Sql;
            }

            /// <summary>
            /// ourTable reads tblName to derive the child key.
            /// </summary>
            public string tblName;
            private string Sql;
            private string where;
        }

        /// <summary>
        /// Per-table bucket for RemoteProseding_Manuel: tableName picks the handling branch, full
        /// selects one unfiltered fetch, and Ids holds the message IDs to acknowledge.
        /// </summary>
        private class minihash
        {
            public minihash(string tableName)
            {
                this.tableName = tableName;
                this.full = false;
                // Ids stays null until a list is assigned; the processing loop checks for null
                // before using it.
                this.Ids = null;
            }
            public string tableName;
            public bool full;
            public List<int> Ids;
        }

        /// <summary>
        /// Writes an array of central records into the store database on its own connection, one
        /// transaction per record. tableType selects the handling by substring: _ITEMSFORDESCKTOP
        /// for item cards with prices, units, barcodes and extra data, _CLCARD for customer cards,
        /// and _PRICEDOCUMENT for POSDB price documents. Returns true when at least one record was
        /// committed; an empty array returns false without opening a connection. The array is
        /// emptied before returning.
        /// </summary>
        public bool tableInsertForChange(string tableType, string status, JArray jsonMainNode)
        {
            // Adds a mapping row with BRANCHID as the local key and CENTERID as the central key
            // inside the record's transaction, and returns the new ID or -1. The callers do not
            // check the result.
            Func<string, int, int, string, SqlConnection, SqlTransaction, int> matchingInsert
                      = ((LogotableName, branchId, centerId, ErrMsg, conn, transaction) =>
                      {
                          ErrMsg = "";
                          var nTablo = "BS_STORE_MATCHING_" + sqlserverdal.GetDefinition.FirmInfo.Firmnr;
                          SqlCommand sqlC = new SqlCommand();
                          sqlC.Connection = conn;
                          sqlC.Transaction = transaction;
                          sqlC.CommandText = "INSERT INTO " + nTablo + " (TABLENAME, BRANCHID, CENTERID) "
                                                + "VALUES (@TABLENAME, @BRANCHID, @CENTERID) SELECT SCOPE_IDENTITY()";
                          sqlC.Parameters.Add(new SqlParameter("@TABLENAME", LogotableName));
                          sqlC.Parameters.Add(new SqlParameter("@BRANCHID", branchId));
                          sqlC.Parameters.Add(new SqlParameter("@CENTERID", centerId));
                          try
                          {
                              return Convert.ToInt32(sqlC.ExecuteScalar());
                          }
                          catch (Exception ex)
                          {
                              ErrMsg = ex.Message;
                              return -1;
                          }
                      });

            // Gives the next POSDB price document number: the highest USER_DOC_NUMBER passed
            // through sqlserverdal.Numarator, or 10001 when the table has none or the query fails.
            // It reads through sqlserverdal, outside the record's transaction.
            Func<string, string> getCodePos = Where =>
            {
                string vCode = string.Empty;
                try
                {
                    vCode = sqlserverdal.GetDataTable("SELECT MAX(USER_DOC_NUMBER) mcode FROM POSDB.dbo.BS_PRICE_TRAN_HEADRES  WITH (NOLOCK) "
                                                + (Where.Length > 0 ? "WHERE " + Where : " "))
                        .Rows[0][0].ToString().Trim();
                }
                catch (Exception)
                {
                }
                if (vCode == string.Empty)
                {
                    return "10001";
                }
                return sqlserverdal.Numarator(vCode.ToUpper());
            };

            // Same scheme for a code column of a firm table, optionally limited by Where. Items
            // pass CARDTYPE<>22, so those cards do not take part in the maximum.
            Func<string, enumTables, string, string> CodeGenerator = ((CodeName, enumtable, Where) =>
            {
                string vCode = string.Empty;
                try
                {
                    vCode = sqlserverdal.GetDataTable("SELECT MAX(" + CodeName + ") mcode FROM " + shortTable(enumtable.ToString(), false) + " WITH (NOLOCK) "
                                                   + (Where.Length > 0 ? "WHERE " + Where : " "))
                        .Rows[0][0].ToString().Trim();
                }
                catch (Exception)
                {
                }
                if (vCode == string.Empty)
                {
                    return "10001";
                }
                return sqlserverdal.Numarator(vCode.ToUpper());
            });

            // Keeps the incoming code Kod when no row of the table has it, and otherwise asks
            // CodeGenerator for a new one. An incoming code that is already used locally is
            // therefore replaced by the next generated code.
            Func<string, string, enumTables, string, string> funcMaxCode = ((CodeName, Kod, enumtable, Where) =>
            {
                string vCode = string.Empty;
                try
                {
                    vCode = sqlserverdal.GetDataTable("SELECT " + CodeName + " FROM " + shortTable(enumtable.ToString(), false) + " WITH (NOLOCK) WHERE " + CodeName + "=" + QuotedStr(Kod))
                        .Rows[0][0].ToString().Trim();
                }
                catch (Exception)
                {
                }
                if (vCode == string.Empty)
                {
                    return Kod;
                }
                return CodeGenerator(CodeName, enumtable, Where);
            });

            // Returns the local LOGICALREF of the card whose ORGLOGICREF equals the central key.
            // It returns 0 when none exists, and the callers read 0 as a new record.
            Func<enumTables, int, int> getCenter_Logicalref = ((enumtable, OrgLogicref) =>
            {
                var strSql = "SELECT LOGICALREF FROM " + shortTable(enumtable.ToString(), false) + " WITH (NOLOCK) WHERE ORGLOGICREF=" + OrgLogicref;
                try
                {
                    return (int)sqlserverdal.GetDataTable(strSql).Rows[0][0];
                }
                catch (Exception)
                {
                    return 0;
                }
            });

            // Returns the local key for a central key from the matching table; it is the reverse
            // of matchingRefCk in ourTable and gives 0 when the key is unmapped.
            Func<enumTables, int, int> getBranch_Logicalref = ((enumtable, CenterId) =>
            {
                var sTablo = "BS_STORE_MATCHING_" + sqlserverdal.GetDefinition.FirmInfo.Firmnr;
                var strSql = "SELECT TOP(1) BRANCHID FROM " + sTablo + " WITH (NOLOCK) WHERE TABLENAME='" + enumtable.ToString() + "' AND CENTERID=" + CenterId;
                try
                {
                    return (int)sqlserverdal.GetDataTable(strSql).Rows[0][0];
                }
                catch (Exception)
                {
                    return 0;
                }
            });

            // Returns the local item CODE for a central item key, or an empty string when none is
            // found.
            Func<int, string> getCenter_ItemCode = (OrgLogicref) =>
            {
                var strSql = "SELECT CODE FROM " + shortTable(enumTables.ITEMS.ToString(), false) + " WITH (NOLOCK) WHERE ORGLOGICREF=" + OrgLogicref;
                try
                {
                    return ((string)sqlserverdal.GetDataTable(strSql).Rows[0][0]).Trim();
                }
                catch (Exception)
                {
                    return "";
                }
            };

            // Inserts one price list for the local item with a freshly generated CODE and CARDREF
            // set to itemRef. If the insert fails, every PRCLIST code is rewritten as its
            // LOGICALREF left-padded with zeros to 25 characters; for example, 42 becomes 23 zeros
            // followed by 42. A new code is then generated and the insert is tried once more; that
            // second result is returned as it is.
            Func<JObject, int, string, SqlConnection, SqlTransaction, int> prcListrInsert = ((ja, itemRef, ErrMsg, conn, transaction) =>
            {
                var kod = CodeGenerator("CODE", enumTables.PRCLIST, "");
                ja["CODE"] = kod;
                ja["CARDREF"] = itemRef;
                int thisRef = Recording(conn, transaction, enumTables.PRCLIST, ja, out ErrMsg);

                if (thisRef == -1)
                {
                    sqlserverdal.PutDataTable("UPDATE " + shortTable("PRCLIST", false) + " set code = right('0000000000000000000000000'+convert(varchar(25), LOGICALREF), 25)", conn, transaction);
                    kod = CodeGenerator("CODE", enumTables.PRCLIST, "");
                    ja["CODE"] = kod;
                    thisRef = Recording(conn, transaction, enumTables.PRCLIST, ja, out ErrMsg);
                }
                return thisRef;
            });
            var isRecorded = false;
            if (jsonMainNode.Count != 0)
            {
                // One connection serves all records. Each record opens and ends its own
                // transaction on it, so a failed record does not undo earlier ones.
                SqlConnection conn = new SqlConnection(sqlserverdal.getConnString() + ";Application Name=Galravia Branch-transaction");
                conn.Open();
                for (int i = 0; i < jsonMainNode.Count; i++)
                {
                    //begin itemsfordesktop
                    if (tableType.Contains("_ITEMSFORDESCKTOP"))
                    {
                        // Item flow: find the local item, insert or update it, and only when that
                        // succeeded rebuild its child rows from the JSON, all inside this
                        // transaction.
                        SqlTransaction transaction = conn.BeginTransaction();
                        var errReference = "";
                        var isProcces = false;

                        int itemReference;
                        // Without matching, the local item is the one whose ORGLOGICREF holds the
                        // central LOGICALREF; with matching, it comes from the matching table.
                        if (!info.Matching)
                        {
                            itemReference = getCenter_Logicalref(enumTables.ITEMS, (int)jsonMainNode[i]["LOGICALREF"]);
                        }
                        else
                        {
                            itemReference = getBranch_Logicalref(enumTables.ITEMS, (int)jsonMainNode[i]["LOGICALREF"]);
                        }
                        // New item: the code is kept unless it collides, ORGLOGICREF records the
                        // central key, and with matching a mapping row is added after the insert.
                        if (itemReference == 0)
                        {
                            var itCode = funcMaxCode("CODE", ParseSimple(jsonMainNode[i]["CODE"].ToString()), enumTables.ITEMS, "CARDTYPE<>22");
                            jsonMainNode[i]["CODE"] = itCode;
                            jsonMainNode[i]["ORGLOGICREF"] = jsonMainNode[i]["LOGICALREF"];
                            itemReference = Recording(conn, transaction, enumTables.ITEMS, (JObject)jsonMainNode[i], out errReference);
                            isProcces = (itemReference > 0);
                            if (info.Matching && isProcces)
                            {
                                matchingInsert("ITEMS", itemReference, (int)jsonMainNode[i]["LOGICALREF"], errReference, conn, transaction);
                            }
                        }
                        else
                        {
                            // Existing item: if another item already uses the incoming code, a
                            // generated code replaces it; otherwise the incoming code is kept with
                            // its quotes stripped.
                            string itemCode = "";
                            try
                            {
                                if (!info.Matching)
                                {
                                    // Other items are excluded by ORGLOGICREF without matching and
                                    // by LOGICALREF with matching. No row, or an error, leaves
                                    // itemCode empty.
                                    itemCode = sqlserverdal.GetDataTable("SELECT CODE FROM " + shortTable("ITEMS", false) + " WITH (NOLOCK) WHERE ORGLOGICREF<>" + jsonMainNode[i]["LOGICALREF"] + " AND CODE=" + QuotedStr(ParseSimple(jsonMainNode[i]["CODE"].ToString()))).Rows[0][0].ToString().Trim();
                                }
                                else
                                {
                                    itemCode = sqlserverdal.GetDataTable("SELECT CODE FROM " + shortTable("ITEMS", false) + " WITH (NOLOCK) WHERE LOGICALREF<>" + itemReference + " AND CODE=" + QuotedStr(ParseSimple(jsonMainNode[i]["CODE"].ToString()))).Rows[0][0].ToString().Trim();
                                }
                            }
                            catch (Exception)
                            { }
                            if (itemCode == string.Empty)
                            {
                                jsonMainNode[i]["CODE"] = ParseSimple(jsonMainNode[i]["CODE"].ToString());
                            }
                            else
                            {
                                jsonMainNode[i]["CODE"] = CodeGenerator("CODE", enumTables.ITEMS, "CARDTYPE<>22");
                            }
                            // Updating leaves ORGLOGICREF and LOGICALREF alone, so the link to the
                            // central item survives.
                            isProcces = Updating(conn, transaction, enumTables.ITEMS, (JObject)jsonMainNode[i], itemReference, null, out errReference);
                            // After a successful update, the item's PRCLIST rows with their
                            // PRCLSTDIV rows, its ITMUNITA, UNITBARCODE and INVDEF rows, and its
                            // DEFNFLDSCARDV rows with MODULENR 6 are deleted inside the
                            // transaction. The lists below can then be inserted fresh.
                            if (isProcces)
                            {
                                //eklenen veya değiştirilen materyalin fiyat listesi ve fiyatları kaldırlıyor..
                                foreach (DataRow dr in sqlserverdal.GetDataTable("SELECT * FROM " + shortTable(enumTables.PRCLIST.ToString(), false) + " WITH (NOLOCK) WHERE CARDREF=" + itemReference).Rows)
                                {
                                    new SqlCommand("DELETE FROM " + shortTable(enumTables.PRCLSTDIV.ToString(), false) + " WHERE PARENTPRCREF=" + ((int)dr["LOGICALREF"]), conn, transaction).ExecuteNonQuery();
                                }
                                new SqlCommand("DELETE FROM " + shortTable(enumTables.PRCLIST.ToString(), false) + " WHERE CARDREF = " + itemReference, conn, transaction).ExecuteNonQuery();
                                new SqlCommand("DELETE FROM " + shortTable(enumTables.ITMUNITA.ToString(), false) + " WHERE ITEMREF = " + itemReference, conn, transaction).ExecuteNonQuery();
                                new SqlCommand("DELETE FROM " + shortTable(enumTables.UNITBARCODE.ToString(), false) + " WHERE ITEMREF = " + itemReference, conn, transaction).ExecuteNonQuery();
                                new SqlCommand("DELETE FROM " + shortTable(enumTables.UNITBARCODE.ToString(), false) + " WHERE ITEMREF = " + itemReference, conn, transaction).ExecuteNonQuery();
                                new SqlCommand("DELETE FROM " + shortTable(enumTables.INVDEF.ToString(), false) + " WHERE ITEMREF = " + itemReference, conn, transaction).ExecuteNonQuery();
                                new SqlCommand("DELETE FROM " + shortTable(enumTables.DEFNFLDSCARDV.ToString(), false) + " WHERE MODULENR=6 AND PARENTREF = " + itemReference, conn, transaction).ExecuteNonQuery();
                                //eklenen veya değiştirilen materyalin fiyat listesi ve fiyatları kaldırlıyor..
                            }
                        }
                        //fiyat listesine eklenen materyalleri..
                        if (isProcces)
                        {
                            // Each child array is written with the local item key in place of the
                            // central one.
                            foreach (JObject jprclst in jsonMainNode[i]["PRCLIST"])
                            {
                                int refRef = prcListrInsert(jprclst, itemReference, errReference, conn, transaction);
                                bool checkDiv = false;
                                foreach (JObject jprclstdiv in jprclst["PRCLSTDIV"])
                                {
                                    checkDiv = true;
                                    jprclstdiv["PARENTPRCREF"] = refRef;
                                    Recording(conn, transaction, enumTables.PRCLSTDIV, jprclstdiv, out errReference);
                                }
                                // A price list without divisions still gets one PRCLSTDIV row with
                                // UNITREF -1.
                                if (!checkDiv)
                                {
                                    var defPrclstdiv = JObject.FromObject(new { PARENTPRCREF = refRef, UNITREF = "-1" });
                                    Recording(conn, transaction, enumTables.PRCLSTDIV, defPrclstdiv, out errReference);
                                }
                            }

                            foreach (JObject jitmuni in jsonMainNode[i]["ITMUNITA"])
                            {
                                jitmuni["ITEMREF"] = itemReference;
                                Recording(conn, transaction, enumTables.ITMUNITA, jitmuni, out errReference);
                            }
                            // Each barcode first deletes any existing UNITBARCODE rows with the
                            // same text, which also removes the barcode from any other item.
                            foreach (JObject junbarc in jsonMainNode[i]["UNITBARCODE"])
                            {
                                //SİL
                                using (SqlCommand sDel = new SqlCommand("DELETE FROM " + shortTable(enumTables.UNITBARCODE.ToString(), false) + " WHERE BARCODE LIKE " + QuotedStr(ParseSimple(junbarc["BARCODE"].ToString())), conn, transaction))
                                {
                                    sDel.ExecuteNonQuery();
                                }
                                junbarc["ITEMREF"] = itemReference;
                                int itmunitref = 0;
                                try
                                {
                                    // ITMUNITAREF is the local unit assignment for this item and
                                    // UNITLINEREF. It is read through sqlserverdal rather than
                                    // this transaction and stays 0 when none is found.
                                    var s1 = "SELECT LOGICALREF FROM " + shortTable(enumTables.ITMUNITA.ToString(), false) + " WITH (NOLOCK) WHERE ITEMREF=" + itemReference + " AND UNITLINEREF=" + (int)junbarc["UNITLINEREF"];
                                    itmunitref = (int)sqlserverdal.GetDataTable(s1).Rows[0][0];
                                }
                                catch (Exception)
                                {
                                }
                                junbarc["ITMUNITAREF"] = itmunitref;
                                Recording(conn, transaction, enumTables.UNITBARCODE, junbarc, out errReference);
                            }
                            foreach (JObject jstf in jsonMainNode[i]["INVDEF"])
                            {
                                jstf["ITEMREF"] = itemReference;
                                Recording(conn, transaction, enumTables.INVDEF, jstf, out errReference);
                            }
                            foreach (JObject jStfPara in jsonMainNode[i]["DEFNFLDSCARDV"])
                            {
                                jStfPara["PARENTREF"] = itemReference;
                                Recording(conn, transaction, enumTables.DEFNFLDSCARDV, jStfPara, out errReference);
                            }
                        }
                        //fiyat listesine eklenen materyalleri..
                        // işlemler tamam ise commit eder
                        if ((itemReference > 0) && (isProcces))
                        {
                            // The commit decision looks only at the item row; the results of the
                            // child inserts are not checked.
                            isRecorded = true;
                            transaction.Commit();
                        }
                        else
                        {
                            transaction.Rollback();
                        }
                        transaction.Dispose();
                    }
                    //end itemsfordesktop

                    //begin CLCARD
                    if (tableType.Contains("_CLCARD"))
                    {
                        // Customer flow: a new card is inserted or an existing one is updated, and
                        // each record is committed or rolled back on its own.
                        SqlTransaction transaction = conn.BeginTransaction();
                        var errReference = "";
                        int clCardRef;
                        if (!info.Matching)
                        {
                            clCardRef = getCenter_Logicalref(enumTables.CLCARD, (int)jsonMainNode[i]["LOGICALREF"]);
                        }
                        else
                        {
                            clCardRef = getBranch_Logicalref(enumTables.CLCARD, (int)jsonMainNode[i]["LOGICALREF"]);
                        }
                        // New card: the code is kept unless it collides, ORGLOGICREF is set to the
                        // central key, and with matching a mapping row is added. The record is
                        // committed when the insert returned a key.
                        if (clCardRef == 0)
                        {
                            var clCode = funcMaxCode("CODE", ParseSimple(jsonMainNode[i]["CODE"].ToString()), enumTables.CLCARD, "");
                            jsonMainNode[i]["CODE"] = clCode;
                            jsonMainNode[i]["ORGLOGICREF"] = jsonMainNode[i]["LOGICALREF"];
                            int alref = Recording(conn, transaction, enumTables.CLCARD, (JObject)jsonMainNode[i], out errReference);
                            if (alref != -1)
                            {
                                if (info.Matching)
                                    matchingInsert("CLCARD", alref, (int)jsonMainNode[i]["LOGICALREF"], errReference, conn, transaction);
                                isRecorded = true;
                                transaction.Commit();
                            }
                            else
                            {
                                transaction.Rollback();
                            }
                        }
                        else
                        {
                            string oldClCode = "";
                            try
                            {
                                if (!info.Matching)
                                {
                                    oldClCode = sqlserverdal.GetDataTable("SELECT CODE FROM " + shortTable("CLCARD", false) + " WITH (NOLOCK) WHERE ORGLOGICREF=" + jsonMainNode[i]["LOGICALREF"]).Rows[0][0].ToString().Trim();
                                }
                                else
                                {
                                    oldClCode = sqlserverdal.GetDataTable("SELECT CODE FROM " + shortTable("CLCARD", false) + " WITH (NOLOCK) WHERE LOGICALREF=" + clCardRef).Rows[0][0].ToString().Trim();
                                }
                            }
                            catch (Exception)
                            { }
                            // If the central code differs from the local one, a newly generated
                            // code is used instead of the central code. A failed lookup leaves
                            // oldClCode empty, which also counts as different.
                            if (oldClCode != ParseSimple(jsonMainNode[i]["CODE"].ToString()))
                            {
                                string clCode = CodeGenerator("CODE", enumTables.CLCARD, "");
                                jsonMainNode[i]["CODE"] = clCode;
                            }
                            if (Updating(conn, transaction, enumTables.CLCARD, (JObject)jsonMainNode[i], clCardRef, null, out errReference))
                            {
                                isRecorded = true;
                                transaction.Commit();
                            }
                            else
                            {
                                transaction.Rollback();
                            }
                        }
                        transaction.Dispose();
                    }
                    //end CLCARD

                    if (tableType.Contains("_PRICEDOCUMENT"))
                    {
                        // Price document flow: each array element becomes a new POSDB header with
                        // a locally generated number, followed by its lines; there is no update
                        // path.
                        SqlTransaction transaction = conn.BeginTransaction();
                        var errReferenceHeader = "";
                        string docCode = getCodePos("");
                        jsonMainNode[i]["USER_DOC_NUMBER"] = docCode;
                        int alrefPos = RecordingToPos(conn, transaction, enumTablesForPos.BS_PRICE_TRAN_HEADRES, (JObject)jsonMainNode[i], out errReferenceHeader);
                        var errReferenceLine = "";
                        if (alrefPos != -1)
                        {
                            foreach (JObject jlines in jsonMainNode[i]["BS_PRICE_TRAN_LINES"])
                            {
                                // Lines are tied to their header by the new document number.
                                jlines["HEADER_CODE"] = docCode;
                                // STOCK_CODE has to be looked up before STOCK_REFERANSNR is
                                // overwritten with the local key, because both lookups use the
                                // central key. Both go through ORGLOGICREF even when info.Matching
                                // is on.
                                jlines["STOCK_CODE"] = getCenter_ItemCode((int)jlines["STOCK_REFERANSNR"]);
                                jlines["STOCK_REFERANSNR"] = getCenter_Logicalref(enumTables.ITEMS, (int)jlines["STOCK_REFERANSNR"]);
                                alrefPos = RecordingToPos(conn, transaction, enumTablesForPos.BS_PRICE_TRAN_LINES, jlines, out errReferenceLine);
                                // The first failing line stops the loop and leaves alrefPos at -1,
                                // which rolls back the header as well.
                                if (alrefPos == -1) break;
                            }
                        }
                        if (alrefPos != -1)
                        {
                            isRecorded = true;
                            transaction.Commit();
                        }
                        else
                        {
                            transaction.Rollback();
                        }
                        transaction.Dispose();
                    }
                }
                // Every record's transaction has been committed or rolled back by the time the
                // connection closes.
                conn.Close();
                // RemoveAll empties the same array object that the caller passed in.
                jsonMainNode.RemoveAll();
                jsonMainNode = null;
            }
            return isRecorded;
        }

        /// <summary>
        /// Full fetches a table without an ID filter; Change sends only the listed IDs.
        /// </summary>
        private enum komut
        {
            Full,
            Change
        }

        private enum gettableName
        {
            ITEMS,
            CLCARD
        }

        #region class FileDownloader
        private class FileDownloader
        {
            public static bool DownloadFile(String destination, String rootDir, String url)
            {
                string file_path = Path.Combine(rootDir, destination);
                url = url + "/" + destination;
                bool res = false;
                System.Net.WebResponse response = null;
                Stream stream = null;
                FileStream FS = null;
                try
                {
                    System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                    req.Method = "GET";
                    req.Timeout = 100000;

                    response = req.GetResponse();

                    stream = response.GetResponseStream();

                    int BUFFER_SIZE = 10 * 1024;
                    FS = File.Open(file_path, FileMode.Create, FileAccess.Write, FileShare.None);

                    byte[] buffer = new byte[BUFFER_SIZE];
                    int bytesRead = 0;
                    int bytesReadTotal = 0;

                    while ((bytesRead = stream.Read(buffer, 0, BUFFER_SIZE)) > 0)
                    {
                        bytesReadTotal += bytesRead;

                        FS.Write(buffer, 0, bytesRead);
                    }
                    res = true;
                }
                catch (Exception)
                {
                    res = false;
                }
                finally
                {
                    if (stream != null) stream.Close();
                    if (response != null) response.Close();
                    if (FS != null) FS.Close();
                }
                if ((!res) && File.Exists(file_path))
                    File.Delete(file_path);

                return res;
            }
        }
        #endregion
    }
}
