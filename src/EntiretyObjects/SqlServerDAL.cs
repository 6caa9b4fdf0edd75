/*
 * Keeps one process-wide SQL Server connection and runs text queries and commands on it, taking
 * the connection string and a folder path from the current user's registry. GetInstance creates
 * the single object on first use and refreshes both settings on every call. Open then replaces the
 * connection, and Login checks a user and a firm period against two tables before recording the
 * firm number, period number and database name in GetDefinition.FirmInfo. Reads fill a DataTable
 * through a data adapter and writes use ExecuteNonQuery, both on the shared connection unless a
 * caller passes its own. Numarator is a standalone helper that increments the number at the end of
 * a code.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Win32;

namespace EntiretyObjects
{
    /// <summary>
    /// Only a successful Login fills these: the firm number padded to three digits, the period
    /// number padded to two, and the connected database's name. All stay empty until then.
    /// </summary>
    public class FirmInfo
    {
        public string Firmnr = "";
        public string Firmdnmnr = "";
        public string DBNAME = "";
    }

    public class Definition
    {
        public string Path = "";
        public FirmInfo FirmInfo = new FirmInfo();
    }

    public class SqlServerDAL
    {
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that GetInstance reads; the test Branch class writes Path
        /// and ConnectionString to the same key.
        /// </summary>
        public const string SettingsKey = "Software\\Posmatik";
        /// <summary>
        /// Created by the first GetInstance call and reused afterwards, so the connection and
        /// GetDefinition are shared by every caller in the process.
        /// </summary>
        private static SqlServerDAL instance;
        private SqlConnection connection;
        private string connString = "";
        public Definition GetDefinition = new Definition();

        private SqlServerDAL()
        {
        }

        // Tek örnek; ayarlar her çağrıda HKEY_CURRENT_USER\Software\Posmatik 'ten yeniden okunur.
        public static SqlServerDAL GetInstance()
        {
            if (instance == null)
            {
                instance = new SqlServerDAL();
            }
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsKey))
            {
                // If the key is missing, key is null, and a value that is absent or not a string
                // gives "". The new connection string only takes effect at the next Open; a
                // connection that is already open keeps the old one.
                instance.GetDefinition.Path = key?.GetValue("Path") as string ?? "";
                instance.connString = key?.GetValue("ConnectionString") as string ?? "";
            }
            return instance;
        }

        public string getConnString()
        {
            return connString;
        }

        /// <summary>
        /// Null before the first Open, after a failed Open and after Dispose.
        /// </summary>
        public SqlConnection GetConnection()
        {
            return connection;
        }

        public bool Open()
        {
            try
            {
                // Releases the previous connection first, so calling Open again swaps in a fresh
                // connection instead of leaving the old one open.
                Dispose();
                connection = new SqlConnection(connString);
                connection.Open();
                return true;
            }
            catch (Exception)
            {
                // Any failure, such as an empty connection string or an unreachable server, leaves
                // connection null and shows only in the false result.
                connection = null;
                return false;
            }
        }

        public void Dispose()
        {
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }
        }

        /// <summary>
        /// Both queries must return at least one row. Any exception, for example when no connection
        /// has been opened, gives false and leaves FirmInfo as it was.
        /// </summary>
        public bool Login(string user, string password, int firmNr, int periodNr)
        {
            try
            {
                // Each call builds new parameter objects, because a SqlParameter that already
                // belongs to one command's collection cannot be added to another.
                var userParameters = new SqlParameter[] { new SqlParameter("@NAME", user), new SqlParameter("@PASSWORD", password) };
                var periodParameters = new SqlParameter[] { new SqlParameter("@FIRMNR", firmNr), new SqlParameter("@NR", periodNr) };
                if ((GetDataTable("SELECT LOGICALREF FROM L_CAPIUSER WHERE NAME=@NAME AND PASSWORD=@PASSWORD", userParameters).Rows.Count == 0)
                    || (GetDataTable("SELECT LOGICALREF FROM L_CAPIPERIOD WHERE FIRMNR=@FIRMNR AND NR=@NR", periodParameters).Rows.Count == 0))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            // The "000" and "00" formats set a minimum width: firm 1 gives "001", period 1 gives
            // "01", and firm 1234 stays "1234".
            GetDefinition.FirmInfo.Firmnr = firmNr.ToString("000");
            GetDefinition.FirmInfo.Firmdnmnr = periodNr.ToString("00");
            GetDefinition.FirmInfo.DBNAME = connection.Database;
            return true;
        }

        /// <summary>
        /// SqlDataAdapter.Fill opens a closed connection for the query and closes it again
        /// afterwards, so reads work after the connection has dropped to Closed. It still needs a
        /// connection object, so Open must have succeeded once.
        /// </summary>
        private DataTable GetDataTable(string sql, SqlParameter[] parameters)
        {
            var dt = new DataTable();
            using (var cmd = new SqlCommand(sql, connection))
            {
                cmd.Parameters.AddRange(parameters);
                new SqlDataAdapter(cmd).Fill(dt);
            }
            return dt;
        }

        public DataTable GetDataTable(string sql)
        {
            // The SQL text runs exactly as given, so any values must already be written into it.
            return GetDataTable(sql, new SqlParameter[0]);
        }

        public int PutDataTable(string sql)
        {
            return PutDataTable(sql, new SqlParameter[0]);
        }

        /// <summary>
        /// Returns the number of rows an INSERT, UPDATE or DELETE affected, and -1 for other
        /// statements.
        /// </summary>
        public int PutDataTable(string sql, SqlParameter[] parameters)
        {
            using (var cmd = new SqlCommand(sql, connection))
            {
                cmd.Parameters.AddRange(parameters);
                // Bağlantı koptuysa kapanmıştır; okumada SqlDataAdapter açtığı gibi yazmada da açılır.
                if (connection.State == ConnectionState.Closed)
                {
                    connection.Open();
                }
                return cmd.ExecuteNonQuery();
            }
        }

        public int PutDataTable(string sql, SqlConnection conn, SqlTransaction transaction)
        {
            // Uses the caller's connection and transaction rather than the shared one. It does not
            // open conn, and the transaction must belong to that connection.
            using (var cmd = new SqlCommand(sql, conn, transaction))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        public int SQLSingleReturnInt(string sql)
        {
            var dt = GetDataTable(sql);
            // Reads the first column of the first row, such as the count from a SELECT COUNT(*).
            // No rows give 0, and a NULL in that cell makes Convert.ToInt32 throw.
            return dt.Rows.Count == 0 ? 0 : Convert.ToInt32(dt.Rows[0][0]);
        }

        // Kodun sonundaki sayıyı bir artırır, baştaki sıfırları korur: "ITM0099" -> "ITM0100".
        public string Numarator(string code)
        {
            // Walks back from the last character. Each trailing '9' becomes '0' and the walk moves
            // left; the first other digit is raised by one and returns at once. "999" becomes
            // "000" with i at -1, and an empty code gives "1".
            var digits = code.ToCharArray();
            int i = digits.Length - 1;
            while ((i >= 0) && char.IsDigit(digits[i]))
            {
                if (digits[i] != '9')
                {
                    digits[i]++;
                    return new string(digits);
                }
                digits[i] = '0';
                i--;
            }
            // No trailing digit was found, as in "KOD", so "1" is appended.
            if (i == digits.Length - 1)
            {
                return code + "1";
            }
            // Every trailing digit was a '9' and is now '0', so "1" goes in front of them: "A9"
            // gives "A10" and "999" gives "1000".
            return new string(digits).Insert(i + 1, "1");
        }
    }
}
