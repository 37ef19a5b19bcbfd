/*
 * Reads database settings from config.dat and the time of the last check from time.dat, both XML
 * files in the application base directory, and decrypts the stored password. From the seconds
 * since that check, capped at Maxtime minutes, it fills the [LetzterCheck] token of the configured
 * query. It runs the query on SQL Server and copies every result set into one shared DataSet. It
 * then prints one status line starting with UP:, DOWN: or UNDETERMINED:, writes result.xml and
 * stores a new Lastcheck in time.dat. State moves between methods only through static fields of
 * Program, so MakeConnection must run before FillDataSet, and the file writing comes after
 * CloseConnection.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Xml.Serialization;
using System.Data.SqlClient;



namespace b4_MK_Ctrl_Out_CS
{
    /// <summary>
    /// Holds the content of config.dat. Password holds the Base64 text made by
    /// SecurePassword.Crypt, not plain text, and Main decrypts it with DeCrypt and the same key
    /// string. Port "0" means no explicit port, Maxtime is a number of minutes, and Selectstr is
    /// the query template with the [LetzterCheck] token.
    /// </summary>
    [Serializable]
    public class ConfigFile
    {
        // Private fields
        private string dbserver;
        /// <summary>
        /// An empty value means the server is addressed without an instance name in MakeConnection.
        /// </summary>
        private string instanz;
        private string database;
        private string port;
        private string user;
        private string password;
        /// <summary>
        /// Main parses this with Convert.ToInt32 and multiplies it by 60. Text that is not numeric
        /// throws a FormatException that nothing in Main catches.
        /// </summary>
        private string maxtime;
        /// <summary>
        /// Every occurrence of the exact text [LetzterCheck] is replaced by a number of seconds
        /// before the query runs.
        /// </summary>
        private string selectstr;

        // These Properties are public in order for the XML Serializer to be able
        // to persist those values on save of the data file and retrieve those
        // values during subsequent loads.
        public string DBServer
        {
            get { return dbserver; }
            set { dbserver = value; }
        }

        public string Instanz
        {
            get { return instanz; }
            set { instanz = value; }
        }

        public string Database
        {
            get { return database; }
            set { database = value; }
        }

        public string Port
        {
            get { return port; }
            set { port = value; }
        }

        public string User
        {
            get { return user; }
            set { user = value; }
        }

        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        public string Maxtime
        {
            get { return maxtime; }
            set { maxtime = value; }
        }

        public string Selectstr
        {
            get { return selectstr; }
            set { selectstr = value; }
        }
    }

    /// <summary>
    /// Holds the content of time.dat. Lastcheck is written with DateTime.Now.ToString() and read
    /// back with Convert.ToDateTime, so both depend on the current culture, and text written under
    /// another culture may not parse.
    /// </summary>
    public class TimeFile
    {
        // Private fields
        private string lastcheck;

        // These Properties are public in order for the XML Serializer to be able
        // to persist those values on save of the data file and retrieve those
        // values during subsequent loads.
        public string Lastcheck
        {
            get { return lastcheck; }
            set { lastcheck = value; }
        }

    }

    /// <summary>
    /// Methods here share all their state through the static fields below and not through
    /// parameters or return values, apart from the bool results.
    /// </summary>
    class Program
    {
        public static string dbserver;
        public static string instanz;
        public static string user;
        public static string password;
        public static string database;
        public static string port;
        public static string selectstr;
        /// <summary>
        /// The query text actually sent to the server, i.e. selectstr with the token replaced.
        /// </summary>
        public static string selectstrnew;
        public static string zeitstempel;
        /// <summary>
        /// Rows read across all result sets. FillDataSet resets and counts it, and PrintStatus
        /// chooses UP or DOWN by it.
        /// </summary>
        public static int counter;
        /// <summary>
        /// Text summary of the rows that have a Datenaustauschreferenz value, one
        /// "Absender#Empfaenger#Referenz#ControlKey#TransmitTime;" entry per row.
        /// </summary>
        public static string result;
        /// <summary>
        /// Column names the query must return. FillDataSet indexes each row by these names, so a
        /// missing column throws an ArgumentException that the SqlException handlers do not catch.
        /// </summary>
        public static String drDatenaustauschreferenz;
        public static String drControlkey;
        public static String drAbsender;
        public static String drEmpfaenger;
        public static String drTransmitTime;
        public static string basedir;
        public static string maxtime;
        public static string lastcheck;
        public static string debug;
        /// <summary>
        /// Becomes 1 only when the single argument is exactly "Debug", compared case-sensitively.
        /// </summary>
        public static int DebugActiv;
        public static string DebugLog;
        /// <summary>
        /// Reader opened by MakeConnection and read through by FillDataSet. It stays positioned on
        /// the first result set in between.
        /// </summary>
        public static SqlDataReader dr;
        public static DataTable schemaTable = new DataTable();
        /// <summary>
        /// Gets one table per result set. It is written to result.xml even when no table was added.
        /// </summary>
        public static DataSet dataSet = new DataSet();
        public static SqlConnection mssqlconn;
        /// <summary>
        /// Set only after FillDataSet succeeds. UpdateConfigFile moves Lastcheck on only when this
        /// is true.
        /// </summary>
        public static bool checkok;

        static void Main(string[] args)
        {
            // initialisierung

            debug = string.Empty;
            DebugActiv = 0;
            DebugLog = string.Empty;

            // File names are appended directly to this path, so the code depends on BaseDirectory
            // ending with a separator.
            basedir = System.Threading.Thread.GetDomain().BaseDirectory;
            dbserver = string.Empty;
            instanz = string.Empty;
            user = string.Empty;
            password = string.Empty;
            database = string.Empty;
            port = string.Empty;
            lastcheck = string.Empty;
            maxtime = string.Empty;
            selectstr = string.Empty;
            selectstrnew = string.Empty;
            zeitstempel = string.Empty;
            counter = 0;
            result = string.Empty;

            drDatenaustauschreferenz = "Datenaustauschreferenz";
            drControlkey             = "ControlKey";
            drAbsender               = "Absender";
            drEmpfaenger             = "Empfaenger";
            drTransmitTime           = "TransmitTime";

            // Arguments auslesen
            switch (args.Length)
            {
                // Only a call with exactly one argument is looked at. With none or several, debug
                // stays empty and no log is written.
                case 1:

                    debug = args[0];
                    break;
            }

            if (debug == "Debug")
            {
                DebugActiv = 1;
            }

            // Config aus File lesen
            if (File.Exists(basedir + "config.dat"))
            {
                // The file is deserialized as XML. A malformed file throws and ends the program
                // before any status line is printed.
                XmlSerializer serializer = new XmlSerializer(typeof(ConfigFile));
                StreamReader reader = new StreamReader(basedir + "config.dat");
                ConfigFile config = (ConfigFile)serializer.Deserialize(reader);
                reader.Close();
                dbserver     = config.DBServer;
                instanz      = config.Instanz;
                database     = config.Database;
                port         = config.Port;
                user         = config.User;
                SecurePassword pw = new SecurePassword();
                // Decrypts with the fixed key string. UpdateConfigFile passes the same string to
                // Crypt.
                password     = pw.DeCrypt(config.Password, "CONFIG_KEY_PLACEHOLDER");
                selectstr    = config.Selectstr;
                maxtime      = config.Maxtime;

            }
            else if (!File.Exists(basedir + "config.dat"))
            {
                Console.WriteLine("UNDETERMINED:Config muss ueber das Programm \"b4_MK_Ctrl_Out_CS_Configuration.exe\" erstellt werden");
                // Exits with code 0 even though no check ran and nothing is written.
                System.Environment.Exit(0);
            }

            // time aus File lesen
            if (File.Exists(basedir + "time.dat"))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(TimeFile));
                StreamReader reader = new StreamReader(basedir + "time.dat");
                TimeFile configtime = (TimeFile)serializer.Deserialize(reader);
                reader.Close();
                lastcheck    = configtime.Lastcheck;
            }
            else if (!File.Exists(basedir + "time.dat"))
            {
                // The same message as for config.dat, also for a missing time.dat.
                Console.WriteLine("UNDETERMINED:Config muss ueber das Programm \"b4_MK_Ctrl_Out_CS_Configuration.exe\" erstellt werden");
                System.Environment.Exit(0);
            }



            if (DebugActiv == 1)
            {
                // The password is masked here and never written to the log in plain text.
                DebugLog = "DB-Server             : " + dbserver + System.Environment.NewLine +
                            "Instanz               : " + instanz + System.Environment.NewLine +
                            "Datenbank             : " + database + System.Environment.NewLine +
                            "Port                  : " + port + System.Environment.NewLine +
                            "Benutzer              : " + user + System.Environment.NewLine +
                            "Password              : " + "********" + System.Environment.NewLine +
                            "Selectstring          : " + selectstr + System.Environment.NewLine +
                            System.Environment.NewLine +
                            "Maximale Zeit         : " + maxtime + System.Environment.NewLine +
                            "Lastcheck aus time.dat: " + lastcheck + System.Environment.NewLine +
                            System.Environment.NewLine;
            }

            // The window is the time since Lastcheck, capped at Maxtime. Example: Lastcheck
            // 10:00:00, now 10:07:30 gives 450 seconds, and Maxtime "5" caps it at 300. The token
            // then becomes "300". A Lastcheck later than now gives a negative number, and the cap
            // leaves it unchanged.
            var latestTimeStamp = Convert.ToDateTime(lastcheck);
            var difference = DateTime.Now.Ticks - latestTimeStamp.Ticks;
            // Convert.ToInt32 of a double rounds to the nearest whole second, with halves going to
            // the even number.
            int diff = Convert.ToInt32(TimeSpan.FromTicks(difference).TotalSeconds);
            if (diff > Convert.ToInt32(maxtime) * 60)
                 diff = Convert.ToInt32(maxtime) * 60;
            // If the template has no such token, the query runs unchanged.
            selectstrnew = selectstr.Replace("[LetzterCheck]", diff.ToString());

            try
            {
                // MakeConnection already executes the query. FillDataSet only reads the open
                // reader, and PrintStatus runs only when both succeed.
                if (MakeConnection() == true)
                {
                    if (FillDataSet() == true)
                    {
                        PrintStatus(counter, result);
                        checkok = true;
                    }
                }
                else
                    Console.WriteLine("UNDETERMINED:Datenbank konnte nicht geöffnet werden!");
            }
            catch (SqlException e_sql)
            {
                // Catches only SqlException. Any other exception still runs the finally block but
                // then leaves Main, so result.xml and time.dat are not written.
                Console.WriteLine("UNDETERMINED:" + e_sql.Message);
            }
            finally
            {
                // Runs on every path, including after an exception that is not caught above.
                CloseConnection();
            }
            // This runs after the finally block, so result.xml and time.dat are written even when
            // the connection or the query failed. Only a completed check moves Lastcheck on, so a
            // failed one is looked at again by the next run.
            WriteDatasetToXml(basedir + "result.xml");
            UpdateConfigFile();
        }

        /// <summary>
        /// Builds one of four connection strings, depending on whether Port is "0" and whether an
        /// instance name is set. It opens the connection, executes selectstrnew and leaves the
        /// reader in dr. Example: server "srv", no instance and port "1433" give "Data
        /// Source=tcp:srv,1433". An empty server name also takes the instance branch, which gives
        /// "\instanz". A SqlException is printed and returns false.
        /// </summary>
        public static bool MakeConnection()
        {

            string connectstr = string.Empty;

            if (port == "0")
            {
                if (dbserver != string.Empty && instanz == string.Empty)
                {
                    connectstr = "Data Source=" + dbserver +
                                 ";Initial Catalog=" + database +
                                 ";User Id=" + user +
                                 ";Password=" + password;
                }
                else
                {
                    connectstr = "Data Source=" + dbserver + "\\" + instanz +
                                 ";Initial Catalog=" + database +
                                 ";User Id=" + user +
                                 ";Password=" + password;
                }
            }
            else
            {
                if (dbserver != string.Empty && instanz == string.Empty)
                {
                    // The tcp: prefix selects TCP/IP, which is needed when an explicit port is used.
                    connectstr = "Data Source=tcp:" + dbserver + "," + port +
                                 ";Initial Catalog=" + database +
                                 ";User ID=" + user +
                                 ";Password=" + password;
                }
                else
                {
                    connectstr = "Data Source=tcp:" + dbserver + "\\" + instanz + "," + port +
                                 ";Initial Catalog=" + database +
                                 ";User ID=" + user +
                                 ";Password=" + password;
                }
            }


            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectstr);
            // Forces a SQL Server login with the User Id and Password given in the string.
            builder.IntegratedSecurity = false;
            mssqlconn = new SqlConnection(builder.ConnectionString);

            

            try
            {
                // Only a SqlException from Open or ExecuteReader is caught here. Other exceptions
                // reach the try block in Main.
                mssqlconn.Open();

                SqlCommand cmd = new SqlCommand(selectstrnew, mssqlconn);
                dr = cmd.ExecuteReader();
                // This holds the schema of the first result set. FillDataSet reads it again for
                // each further result set.
                schemaTable = dr.GetSchemaTable();
                if (DebugActiv == 1)
                {
                    // A second builder is parsed from the same string so that the password can be
                    // masked for the log without touching the live connection.
                    SqlConnectionStringBuilder logBuilder = new SqlConnectionStringBuilder(connectstr);
                    logBuilder.Password = "********";
                    DebugLog = DebugLog +
                               "Connectstring         : " + logBuilder.ConnectionString + System.Environment.NewLine +
                               "Connect DB            : " + "Connection opened" + System.Environment.NewLine +
                               "Selectstring          : " + selectstrnew + System.Environment.NewLine +
                               System.Environment.NewLine;
                }
                return true;
            }
            catch (SqlException e_sql)
            {
                Console.WriteLine("UNDETERMINED:" + e_sql.Message);
                return false;
            }
        }
        /// <summary>
        /// Closes and disposes the shared connection. If MakeConnection threw before assigning
        /// mssqlconn, Close throws a NullReferenceException, which this handler prints as an
        /// UNDETERMINED line.
        /// </summary>
        public static void CloseConnection()
        {
            try
            {
                mssqlconn.Close();
                mssqlconn.Dispose();
                if (DebugActiv == 1)
                {
                    DebugLog = DebugLog +
                               "Disconnect DB         : " + "Connection closed" + System.Environment.NewLine;
                }
             }
            catch (Exception e)
            {
                Console.WriteLine("UNDETERMINED:" + e.Message);
            }
        }

        /// <summary>
        /// This copies every result set of the open reader into its own DataTable in dataSet. It
        /// also counts all rows across all sets and builds a summary string. It gives false when
        /// reading failed.
        /// </summary>
        public static bool FillDataSet()
        {
            try
            {
                
                // Resets the totals so that only rows of this run are counted.
                result = string.Empty;
                counter = 0;
                string einzelresult = string.Empty;

                // A do-while is used because the reader already sits on the first result set.
                // NextResult moves to the next set and returns false after the last one.
                do
                {
                    DataTable dataTable = new DataTable();
                    // This is null for a result set without columns, e.g. from an UPDATE. The else
                    // branch handles that case.
                    schemaTable = dr.GetSchemaTable();

                    if (schemaTable != null)
                    {
                        // A query returning records was executed
                        for (int i = 0; i < schemaTable.Rows.Count; i++)
                        {
                            DataRow dataRow = schemaTable.Rows[i];

                            // Create a column name that is consistent with the data table
                            string colname = (string)dataRow["ColumnName"];
                            // Each column takes the .NET type reported by the server, so the
                            // values from GetValue fit without conversion.
                            DataColumn col = new DataColumn(colname, (Type)dataRow["DataType"]);
                            dataTable.Columns.Add(col);
                        }

                        dataSet.Tables.Add(dataTable);

                        // Fill the data table we just created
                        while (dr.Read())
                        {
                            DataRow dataRow = dataTable.NewRow();
                            for (int i = 0; i < dr.FieldCount; i++)
                            {
                                dataRow[i] = dr.GetValue(i);
                            }
                            counter = counter + 1;

                            // Every row raises counter, but only rows with a non-null reference
                            // add an entry to result. Example: Absender "A", Empfaenger "B",
                            // reference "R1", ControlKey "K" and TransmitTime T give
                            // "A#B#R1#K#T;".
                            if (dataRow[drDatenaustauschreferenz] != DBNull.Value)
                            {
                                einzelresult = string.Empty;

                                /// Einzelresult
                                result += dataRow[drAbsender] + "#" + dataRow[drEmpfaenger] + "#" + dataRow[drDatenaustauschreferenz] + "#" + dataRow[drControlkey] + "#" + dataRow[drTransmitTime] + ";";

                                einzelresult = dataRow[drAbsender] + "#" + dataRow[drEmpfaenger] + "#" + dataRow[drDatenaustauschreferenz] + "#" + dataRow[drControlkey] + "#" + dataRow[drTransmitTime] + ";";
                            }
                            dataTable.Rows.Add(dataRow);

                            /// Einzelresult
                            if (DebugActiv == 1)
                            {
                                // Both branches write the same text. The extra space for counters
                                // 1 to 9 lines the log labels up with those of two-digit counters.
                                if (counter > 0 && counter < 10)
                                {
                                    DebugLog = DebugLog +
                                               "Result Einzeln " + counter + "      : " + einzelresult + System.Environment.NewLine +
                                               System.Environment.NewLine;
                                }
                                else
                                {
                                    DebugLog = DebugLog +
                                               "Result Einzeln " + counter + "     : " + einzelresult + System.Environment.NewLine +
                                               System.Environment.NewLine;
                                }

                            }

                        }
                    }
                    else
                    {
                        // A query not returning records was executed
                        var dataColumn = new DataColumn("RecordsAffected");
                        // A result set without columns gets a one-row table holding the reader's
                        // RecordsAffected. These rows do not raise counter.
                        dataTable.Columns.Add(dataColumn);
                        dataSet.Tables.Add(dataTable);
                        var dataRow = dataTable.NewRow();
                        dataRow[0] = dr.RecordsAffected;

                        dataTable.Rows.Add(dataRow);
                    }
                } while (dr.NextResult());

                return true;
            }
            catch (SqlException e_sql)
            {
                // Only SqlException is caught here. An exception from a missing column name is
                // passed on to Main.
                Console.WriteLine("UNDETERMINED:" + e_sql.Message);
                return false;
            }
        }

        /// <summary>
        /// Overwrites the file and writes the inline schema together with the data, so the tables
        /// and their column types can be read back from the file alone.
        /// </summary>
        public static void WriteDatasetToXml(string path)
        {
            var sw = new StreamWriter(path);
            //Write DataSet to a file
            dataSet.WriteXml(sw, XmlWriteMode.WriteSchema);
            sw.Close();
        }

        /// <summary>
        /// The parameters shadow the static fields of the same names. A count of exactly 1 gives
        /// the singular DOWN text, more than 1 the plural, and 0 gives UP, whatever the content of
        /// result.
        /// </summary>
        public static void PrintStatus(int counter, string result)
        {
            if (counter == 1)
            {
                Console.WriteLine("DOWN:" + counter.ToString() + " neue Control in CS-DB gefunden " + result);
                if (DebugActiv == 1)
                {
                    DebugLog = DebugLog +
                               "Result schreiben      : " + "DOWN:" + counter.ToString() + " neue Control in CS-DB gefunden " + result + System.Environment.NewLine;
                }
            }
            else if (counter > 1)
            {
                Console.WriteLine("DOWN:" + counter.ToString() + " neue Controls in CS-DB gefunden " + result);
                if (DebugActiv == 1)
                {
                    DebugLog = DebugLog +
                               "Result schreiben      : " + "DOWN:" + counter.ToString() + " neue Controls in CS-DB gefunden " + result + System.Environment.NewLine;
                }
            }
            else
            {
                Console.WriteLine("UP:Keine neuen Controls in CS-DB gefunden");
                if (DebugActiv == 1)
                {
                    DebugLog = DebugLog +
                               "Result schreiben      : " + "UP:Keine neuen Controls in CS-DB gefunden " + result + System.Environment.NewLine;
                }
            }
        }

        /// <summary>
        /// Writes time.dat again with FileMode.Create, which truncates it. When checkok is false,
        /// the Lastcheck read at startup is written back unchanged. In debug mode it also writes
        /// the gathered log to Debug_yyyyMMdd_HHmmss.log, which gives a new file for each run in a
        /// different second.
        /// </summary>
        public static void UpdateConfigFile()
        {

            // Config-File beschreiben
            // The new check time is taken after the query has run. Rows written between the window
            // start and this moment may fall into the next window too. A failed check keeps the
            // Lastcheck read from time.dat.
            if (checkok == true)
                lastcheck = DateTime.Now.ToString();
            SecurePassword pw = new SecurePassword();
            password = pw.Crypt(password, "CONFIG_KEY_PLACEHOLDER");

            // Variable "obj" vom Typ TimeFile wird befüllt
            TimeFile obj = new TimeFile()
            {
                Lastcheck = lastcheck
            };

            // Serialisation in der Datei time.dat
            FileStream fs = new FileStream(basedir + "time.dat", FileMode.Create, FileAccess.Write);
            // The serializer writes the same XML shape that Main reads back with typeof(TimeFile).
            XmlSerializer xs = new XmlSerializer(typeof(TimeFile));
            xs.Serialize(fs, obj);
            fs.Flush();
            fs.Close();

            if (DebugActiv == 1)
            {
                String filedateTime = DateTime.Now.ToString("yyyyMMdd_HHmmss");

                DebugLog = DebugLog +
                    "Neuer Lastcheck       : " + lastcheck + System.Environment.NewLine;
                File.WriteAllText(basedir + "Debug_" + filedateTime + ".log", DebugLog);
            }



        }
    }

    /// <summary>
    /// Encrypts text with Rijndael under the RijndaelManaged defaults (128-bit block, CBC, PKCS7
    /// padding). The key is the 16-byte MD5 hash of the passphrase, so it is 128 bits. Crypt puts a
    /// random IV in front of the ciphertext and returns the whole as Base64, and DeCrypt reads that
    /// IV back from the first 16 bytes.
    /// </summary>
    public class SecurePassword
    {
        /// <summary>
        /// Output layout is IV (16 bytes) followed by the ciphertext, in Base64. Example: a 5-byte
        /// UTF-8 text is padded to one 16-byte block, which gives 32 bytes and 44 Base64
        /// characters. Since the IV is random, encrypting the same text twice gives different
        /// output.
        /// </summary>
        public string Crypt(String str, String pw)
        {
            // Startinitialisierung Rijndael-Algorithmus
            RijndaelManaged RM_Alg = new RijndaelManaged();

            // MD5 Verschlüsselung
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

            // Hash-Wert ermitteln ("passwort")
            byte[] bytKey = md5.ComputeHash(Encoding.UTF8.GetBytes(pw));
            // The hash is already in bytKey, so the hasher is no longer needed.
            md5.Clear();

            // Byte-Array die Daten
            byte[] plainData = Encoding.UTF8.GetBytes(str);

            // Schlüssel an Rijndael-Algorithmus
            RM_Alg.Key = bytKey;

            // IV erzeugen
            RM_Alg.GenerateIV();

            // auf Verschlüsselung schalten
            ICryptoTransform encryptor = RM_Alg.CreateEncryptor();

            // IV-Wert
            byte[] bytIV = RM_Alg.IV;
            // The IV is written before the CryptoStream is attached, so it stays unencrypted at
            // the start of the buffer, where DeCrypt expects it.
            MemoryStream msEncrypt = new MemoryStream();

            // IV in den Memorystream
            msEncrypt.Write(bytIV, 0, bytIV.Length);

            // Verschlüsselung 
            CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);

            // Daten in den Stream
            csEncrypt.Write(plainData, 0, plainData.Length);
            
            // Streaming
            csEncrypt.FlushFinalBlock();

            // Memory-Stream
            byte[] chipherText = msEncrypt.ToArray();

            // Schließen
            csEncrypt.Close();
            // ToArray is read before this, after FlushFinalBlock, so the final padded block is
            // already in the result.
            RM_Alg.Clear();

            // byte-Array in String konvertieren
            string base64Encrypt = Convert.ToBase64String(chipherText);
            return base64Encrypt;
        }
        public string DeCrypt(String str, String pw)
        {
            // Startinitialisierung Rijndael-Algorithmus
            RijndaelManaged RM_Alg = new RijndaelManaged();
            // Must equal the IV length Crypt writes, i.e. the default 128-bit block size in bytes.
            int blockSize = 16;

            // MD5 Verschlüsselung
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

            // Hash-Wert ermitteln ("passwort")
            byte[] bytKey = md5.ComputeHash(Encoding.UTF8.GetBytes(pw));
            // The same passphrase gives the same MD5 key as in Crypt, which lets the ciphertext be
            // decrypted.
            md5.Clear();

            // Byte-Array die verschlüsselten Daten
            byte[] chipherData = Convert.FromBase64String(str);

            // Byte-Array in Memory-Stream
            MemoryStream msDecrypt = new MemoryStream(chipherData);

            // Byte-Array
            byte[] bytIV = new byte[blockSize];

            // IV aus Memory-Stream lesen
            msDecrypt.Read(bytIV, 0, blockSize);

            // An Algorithmus übergeben
            RM_Alg.IV = bytIV;

            // Schlüssel an Rijndael-Algorithmus
            RM_Alg.Key = bytKey;

            // auf Entschlüsselung schalten
            ICryptoTransform decryptor = RM_Alg.CreateDecryptor();
            // Reading through the CryptoStream starts after the 16 IV bytes already consumed from
            // msDecrypt.
            CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);

            // Byte-Array
            byte[] plainData = new byte[msDecrypt.Length - blockSize + 1];
            // The plaintext is never longer than the ciphertext without the IV, so this buffer is
            // large enough. Example: 32 input bytes give a 17-byte buffer, and Read returns 5 for
            // a 5-byte text. A wrong key or damaged data usually ends in a CryptographicException
            // on the padding.
            int bytDecryptCount = csDecrypt.Read(plainData, 0, plainData.Length);

            // Schließen
            csDecrypt.Close();
            RM_Alg.Clear();
            // Only the bytes Read reported are decoded, so the unused rest of the buffer does not
            // reach the string.
            string str_de = Encoding.UTF8.GetString(plainData, 0, bytDecryptCount);
            return str_de;
        }
    }
}
