/*
 * Copies rows that a configured query finds in the CS SQL Server database into the B4 database,
 * and prints one status line that starts with UP, DOWN or UNDETERMINED. Main reads config.dat and
 * time.dat through XmlSerializer and decrypts both passwords with SecurePassword. It then turns
 * the time since the stored Lastcheck into seconds, capped at Maxtime minutes, and puts that
 * number in place of [LetzterCheck] in the CS query. MakeConnectionReadCS opens the reader, and
 * FillDataSetCS walks it one result set at a time, inserting each row into B4 through a template
 * and keeping a copy in dsCS. Afterwards the copies go to resultCS.xml, and UpdateConfigFile
 * stores the new Lastcheck and writes the debug log. All state lives in static fields, so the
 * calls depend on this order.
 */
using System;
using System.Xml.Serialization;
using System.Data.SqlClient;
using System.Data;
using System.Threading;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace b4_MK_Msg_Out_CSB4
{
    class Program
    {
        //Deklaration Global CS
        public static DataTable schemaTableCS = new DataTable();
        /// <summary>
        /// Holds one DataTable per result set of the CS query. FillDataSetCS fills it and
        /// WriteDatasetToXmlCS writes it out.
        /// </summary>
        public static DataSet dsCS = new DataSet();

        public static String dbservercs;
        public static String instanzcs;
        public static String usercs;
        public static String passwordcs;
        public static String databasecs;
        public static String portcs;
        /// <summary>
        /// Query template from config.dat. The placeholder [LetzterCheck] is replaced by a number
        /// of seconds, and the result is stored in selectstrnewcs.
        /// </summary>
        public static String selectstrcs;
        public static String selectstrnewcs;
        /// <summary>
        /// Counts every row read over all result sets, including rows whose Datenaustauschreferenz
        /// is DBNull.
        /// </summary>
        public static int countercs;
        /// <summary>
        /// Holds one "Absender#Empfaenger#Referenz#TransmitTime#Nachrichtentyp;" entry per row that
        /// has a reference. It is appended to the DOWN line.
        /// </summary>
        public static String resultcs;
        /// <summary>
        /// Column names that every result set with columns must contain. Reading a name that is
        /// absent throws ArgumentException, which the SqlException handlers do not catch.
        /// </summary>
        public static String drDatenaustauschreferenzcs;
        public static String drAbsendercs;
        public static String drEmpfaengercs;
        public static String drTransmitTimecs;
        public static String drNachrichtentypcs;

        //Deklaration Global B4
        public static String dbserverb4;
        public static String instanzb4;
        public static String userb4;
        public static String passwordb4;
        public static String databaseb4;
        public static String portb4;
        /// <summary>
        /// Insert template with the placeholders [DatumZeit], [ReferenzKey], [SenderID],
        /// [ReceiverID] and [Nachrichtentyp]. FillDataSetCS fills them per row into
        /// selectstrinsertnewb4.
        /// </summary>
        public static String selectstrinsertb4;
        public static String selectstrinsertnewb4;
        public static String selectstrb4;
        public static String resultb4;

        //Deklaration Global Main
        public static String basedir;
        /// <summary>
        /// Upper limit in minutes, kept as text and parsed with Convert.ToInt32 in Main.
        /// </summary>
        public static String maxtime;
        public static String lastcheck;
        public static String debug;
        public static int DebugActiv;
        /// <summary>
        /// Collects debug text over the whole run. It is written to disk only at the end of
        /// UpdateConfigFile.
        /// </summary>
        public static String DebugLog;

        /// <summary>
        /// Opened by MakeConnectionReadCS and consumed by FillDataSetCS. It stays valid only while
        /// mssqlconnCS is open.
        /// </summary>
        public static SqlDataReader drCS;
        public static SqlConnection mssqlconnCS;
        public static SqlConnection mssqlconnB4;
        /// <summary>
        /// Set only after FillDataSetCS returns true. UpdateConfigFile advances Lastcheck only
        /// then.
        /// </summary>
        public static bool checkok;

        static void Main(string[] args)
        {
            debug = "";
            DebugActiv = 0;
            DebugLog = "";

            //CS
            dbservercs = "";
            instanzcs = "";
            usercs = "";
            passwordcs = "";
            databasecs = "";
            portcs = "";
            selectstrcs = "";
            selectstrnewcs = "";
            countercs = 0;
            resultcs = "";
            drDatenaustauschreferenzcs = "Datenaustauschreferenz";
            drAbsendercs = "Absender";
            drEmpfaengercs = "Empfaenger";
            drTransmitTimecs = "TransmitTime";
            drNachrichtentypcs = "Nachrichtentyp";

            //B4
            dbserverb4 = "";
            instanzb4 = "";
            userb4 = "";
            passwordb4 = "";
            databaseb4 = "";
            portb4 = "";
            selectstrinsertb4 = "";
            selectstrinsertnewb4 = "";
            selectstrb4 = "";
            resultb4 = "";

            //Main
            basedir = Thread.GetDomain().BaseDirectory;
            maxtime = "";
            lastcheck = "";

            // Only a single argument is taken. Zero arguments, or more than one, leave debug
            // empty.
            switch (args.Length)
            {
                case 1:
                    debug = args[0];
                    break;
            }

            // The == comparison is ordinal and case-sensitive, so "debug" or "DEBUG" does not turn
            // logging on.
            if (debug == "Debug")
            {
                DebugActiv = 1;
            }

            //Laden der Config Datei
            if (File.Exists(basedir + "config.dat"))
            {
                // config.dat is the XML form of ConfigFile. Each element has the name of a public
                // property.
                XmlSerializer serializerconfig = new XmlSerializer(typeof(ConfigFile));
                StreamReader readerconfig = new StreamReader(basedir + "config.dat");

                ConfigFile conf = (ConfigFile)serializerconfig.Deserialize(readerconfig);
                readerconfig.Close();

                //CS
                dbservercs = conf.DBServerCS;
                instanzcs = conf.InstanzCS;
                databasecs = conf.DatabaseCS;
                portcs = conf.PortCS;
                usercs = conf.UserCS;

                SecurePassword spwd = new SecurePassword();
                // Each password is stored as Base64 ciphertext, and each database has its own
                // passphrase. A wrong passphrase or damaged data throws out of DeCrypt before any
                // connection is tried.
                passwordcs = spwd.DeCrypt(conf.PasswordCS, "CONFIG_KEY_CS_PLACEHOLDER");
                selectstrcs = conf.SelectstrCS;

                //B4
                dbserverb4 = conf.DBServerB4;
                instanzb4 = conf.InstanzB4;
                databaseb4 = conf.DatabaseB4;
                portb4 = conf.PortB4;
                userb4 = conf.UserB4;

                passwordb4 = spwd.DeCrypt(conf.PasswordB4, "CONFIG_KEY_B4_PLACEHOLDER");
                selectstrb4 = conf.SelectstrB4;
                selectstrinsertb4 = conf.SelectstrinsertB4;

                //Main
                maxtime = conf.Maxtime;
            }
            else if (!File.Exists(basedir + "config.dat"))
            {
                // Exit code 0 is used here as well. The failure shows only in the UNDETERMINED
                // text.
                Console.WriteLine("UNDETERMINED:Config muss ueber das Programm \"b4_MK_Msg_Out_CSB4_Configuration.exe\" erstellt werden");
                Environment.Exit(0);
            }

            //Laden der Time Datei
            if (File.Exists(basedir + "time.dat"))
            {
                XmlSerializer serializertime = new XmlSerializer(typeof(TimeFile));
                StreamReader readertime = new StreamReader(basedir + "time.dat");

                TimeFile time = (TimeFile)serializertime.Deserialize(readertime);
                readertime.Close();

                // Lastcheck stays as text here and is parsed only when the times are worked out
                // below.
                lastcheck = time.Lastcheck;
            }
            else if (!File.Exists(basedir + "time.dat"))
            {
                Console.WriteLine("UNDETERMINED:Config muss ueber das Programm \"b4_MK_Msg_Out_CSB4_Configuration.exe\" erstellt werden");
                Environment.Exit(0);
            }

            
            if (DebugActiv == 1)
            {
                // Both passwords are written as asterisks, so the log never holds the decrypted
                // values.
                DebugLog = "DB-Server CS          : " + dbservercs + Environment.NewLine;
                DebugLog += "Instanz CS            : " + instanzcs + Environment.NewLine;
                DebugLog += "Datenbank CS          : " + databasecs + Environment.NewLine;
                DebugLog += "Port CS               : " + portcs + Environment.NewLine;
                DebugLog += "Benutzer CS           : " + usercs + Environment.NewLine;
                DebugLog += "Password CS           : " + "********" + Environment.NewLine;
                DebugLog += "Selectstring CS       : " + selectstrcs + Environment.NewLine + Environment.NewLine;
                DebugLog += "DB-Server B4          : " + dbserverb4 + Environment.NewLine;
                DebugLog += "Instamz B4            : " + instanzb4 + Environment.NewLine;
                DebugLog += "Datenbank B4          : " + databaseb4 + Environment.NewLine;
                DebugLog += "Port B4               : " + portb4 + Environment.NewLine;
                DebugLog += "Benutzer B4           : " + userb4 + Environment.NewLine;
                DebugLog += "Passwort B4           : " + "********" + Environment.NewLine;
                DebugLog += "Selectstring B4       : " + selectstrb4 + Environment.NewLine;
                DebugLog += "Selectstring Insert B4: " + selectstrinsertb4 + Environment.NewLine + Environment.NewLine;
                DebugLog += "Maximale Zeit         : " + maxtime + Environment.NewLine;
                DebugLog += "Lastcheck aus time.dat: " + lastcheck + Environment.NewLine + Environment.NewLine;
            }

            //Zeiten ermitteln
            // time.dat holds the last check as text written by DateTime.ToString() under the
            // current culture, and Convert.ToDateTime parses it under the current culture too, so
            // both runs must use the same culture settings or this parse fails.
            DateTime latestTimeStamp = Convert.ToDateTime(lastcheck);
            // One tick is 100 ns. For example, a Lastcheck 10 minutes ago gives 6,000,000,000
            // ticks.
            long difference = DateTime.Now.Ticks - latestTimeStamp.Ticks;      // die Differenz der Ticks
            // Continuing the example, 6,000,000,000 ticks are 600 seconds. Convert.ToInt32 rounds
            // the fractional seconds to the nearest integer.
            int diff = Convert.ToInt32(TimeSpan.FromTicks(difference).TotalSeconds);
            // With Maxtime "30" the cap is 1800 seconds, so a Lastcheck two hours ago (7200
            // seconds) becomes 1800. A Lastcheck in the future gives a negative value, which
            // passes unchanged.
            if (diff > (Convert.ToInt32(maxtime) * 60)) { diff = Convert.ToInt32(maxtime) * 60; }

            // The seconds go into the query as plain digits, for example "600". The query itself
            // decides how it uses them.
            selectstrnewcs = selectstrcs.Replace("[LetzterCheck]", diff.ToString());

            try
            {
                // If the reader opens but FillDataSetCS fails, FillDataSetCS prints the error
                // itself and checkok stays false.
                if (MakeConnectionReadCS())
                {
                    if (FillDataSetCS())
                    {
                        PrintStatusCS(countercs, resultcs);
                        checkok = true;
                    }
                }
                else
                {
                    Console.WriteLine("UNDETERMINED:Datenbank konnte nicht geöffnet werden!");
                }
            }
            catch (SqlException se)
            {
                Console.WriteLine("UNDETERMINED:" + se.Message);
            }
            finally
            {
                CloseConnectionCS();
                CloseConnectionB4();
            }

            // Both steps run even after a failed query. time.dat then keeps the old Lastcheck, so
            // the next run reads the rows that were not copied again.
            WriteDatasetToXmlCS(basedir + "resultCS.xml");
            UpdateConfigFile();
        }

        /// <summary>
        /// Builds the CS connection string, opens the connection and starts the query. The open
        /// reader is left in drCS for FillDataSetCS.
        /// </summary>
        public static bool MakeConnectionReadCS()
        {
            String connectdb = string.Empty;

            // Port "0" leaves the port out of Data Source. Any other value appends ",port" and
            // selects TCP/IP through the tcp: prefix.
            if (portcs == "0")
            {
                // Server plus instance is used whenever the server is empty or an instance is set.
                // For example, server "db1", instance "SQL" and port "0" give "Data
                // Source=db1\SQL". Port "1433" with no instance gives "Data Source=tcp:db1,1433".
                if ((dbservercs != String.Empty) & (instanzcs == String.Empty))
                {
                    connectdb = "Data Source=" + dbservercs + ";Initial Catalog=" + databasecs + ";User Id=" + usercs + ";Password=" + passwordcs;
                }
                else
                {
                    connectdb = "Data Source=" + dbservercs + "\\" + instanzcs + ";Initial Catalog=" + databasecs + ";User Id=" + usercs + ";Password=" + passwordcs;
                }
            }
            else
            {
                if ((dbservercs != String.Empty) & (instanzcs == String.Empty))
                {
                    connectdb = "Data Source=tcp:" + dbservercs + "," + portcs + ";Initial Catalog=" + databasecs + ";User ID=" + usercs + ";Password=" + passwordcs;
                }
                else
                {
                    connectdb = "Data Source=tcp:" + dbservercs + "\\" + instanzcs + "," + portcs + ";Initial Catalog=" + databasecs + ";User ID=" + usercs + ";Password=" + passwordcs;
                }
            }

            // The builder parses the string and writes it out again. IntegratedSecurity false
            // keeps SQL login with the given user and password.
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectdb);
            builder.IntegratedSecurity = false;

            mssqlconnCS = new SqlConnection(builder.ConnectionString);

            try
            {
                mssqlconnCS.Open();

                // The reader is not closed here. The connection must stay open until FillDataSetCS
                // has read every result set.
                SqlCommand mssqlcmdCS = new SqlCommand(selectstrnewcs, mssqlconnCS);
                drCS = mssqlcmdCS.ExecuteReader();
                schemaTableCS = drCS.GetSchemaTable();

                if (DebugActiv == 1)
                {
                    // The password is hidden by replacing the exact text ";Password=" plus the
                    // password. This works because the string above is built in that form.
                    DebugLog += "Connectstring CS      : " + connectdb.Replace(";Password=" + passwordcs, ";Password=********") + Environment.NewLine;
                    DebugLog += "Connect CS-DB         : " + "Connection opened" + Environment.NewLine;
                    DebugLog += "Selectstring CS       : " + selectstrnewcs + Environment.NewLine + Environment.NewLine;
                }
                return true;
            }
            catch (SqlException se)
            {
                // Closes at once. The later closes in Main's finally and in UpdateConfigFile then
                // go through the catch in CloseConnectionCS.
                CloseConnectionCS();
                Console.WriteLine("UNDETERMINED:" + se.Message);
                return false;
            }
        }

        /// <summary>
        /// Prints any exception as UNDETERMINED instead of throwing it, so it can be called from
        /// error handlers, from Main's finally and from UpdateConfigFile.
        /// </summary>
        public static void CloseConnectionCS()
        {
            try
            {
                mssqlconnCS.Close();
                mssqlconnCS.Dispose();

                if (DebugActiv == 1)
                {
                    DebugLog += "Disconnect CS-DB      : " + "Connection closed" + Environment.NewLine;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("UNDETERMINED:" + e.Message);
            }
        }

        /// <summary>
        /// Walks all result sets with do/while NextResult. A result set with columns becomes a
        /// typed table, and each of its rows is inserted into B4. A result set without columns
        /// (GetSchemaTable returns null) becomes a one-row table with a RecordsAffected column.
        /// Returns false when B4 cannot be opened or when a SqlException occurs.
        /// </summary>
        public static bool FillDataSetCS()
        {
            
            try
            {
                //Variablen
                resultcs = String.Empty;
                countercs = 0;

                DataTable tableCS;

                // Cleared once, so resultCS.xml holds every result set of the batch.
                dsCS.Clear();
                dsCS.Reset();

                do
                {
                    tableCS = new DataTable();
                    schemaTableCS = drCS.GetSchemaTable();

                    if (schemaTableCS != null)
                    {
                        // The B4 connection is opened again for every result set that has columns.
                        // The B4 inserts run while the CS reader is still open, on a separate
                        // connection. Without B4 nothing is copied.
                        if (!MakeConnectionInsertB4())
                        {
                            return false;
                        }

                        // One column per schema row, taking the name from ColumnName and the CLR
                        // type from DataType. Two result columns with the same name make
                        // Columns.Add throw DuplicateNameException.
                        for (int i = 0; i < schemaTableCS.Rows.Count; i++)
                        {
                            DataRow dataRow = schemaTableCS.Rows[i];
                            string columnName = (string)dataRow["ColumnName"];
                            DataColumn column = new DataColumn(columnName, (Type)dataRow["DataType"]);
                            tableCS.Columns.Add(column);
                        }

                        dsCS.Tables.Add(tableCS);

                        while (drCS.Read())
                        {
                            DataRow dataRow = tableCS.NewRow();

                            for (int i = 0; i < drCS.FieldCount; i++)
                            {
                                // Values are copied by ordinal, so the table columns match the
                                // reader columns one to one. DBNull is kept as it is.
                                dataRow[i] = drCS.GetValue(i);
                            }

                            countercs++;

                            // A row with a DBNull reference is still counted, stored and inserted.
                            // It is only left out of resultcs.
                            if (dataRow[drDatenaustauschreferenzcs] != DBNull.Value)
                            {
                                resultcs = resultcs + dataRow[drAbsendercs] + "#" + dataRow[drEmpfaengercs] + "#" + dataRow[drDatenaustauschreferenzcs] + "#" + dataRow[drTransmitTimecs] + "#" + dataRow[drNachrichtentypcs] + ";";
                            }

                            tableCS.Rows.Add(dataRow);

                            //Eintrag in B4-DB
                            selectstrinsertnewb4 = selectstrinsertb4.Replace("[DatumZeit]", dataRow[drTransmitTimecs].ToString().Replace("'", "''"));
                            selectstrinsertnewb4 = selectstrinsertnewb4.Replace("[ReferenzKey]", dataRow[drDatenaustauschreferenzcs].ToString().Replace("'", "''"));
                            selectstrinsertnewb4 = selectstrinsertnewb4.Replace("[SenderID]", dataRow[drAbsendercs].ToString().Replace("'", "''"));
                            selectstrinsertnewb4 = selectstrinsertnewb4.Replace("[ReceiverID]", dataRow[drEmpfaengercs].ToString().Replace("'", "''"));
                            selectstrinsertnewb4 = selectstrinsertnewb4.Replace("[Nachrichtentyp]", dataRow[drNachrichtentypcs].ToString().Replace("'", "''"));

                            // Each insert has a 60-second timeout. A failing insert throws
                            // SqlException, which stops the loop, and the rows inserted before it
                            // remain in B4.
                            SqlCommand mssqlcmdinsertb4 = new SqlCommand(selectstrinsertnewb4, mssqlconnB4);
                            mssqlcmdinsertb4.CommandTimeout = 60;
                            mssqlcmdinsertb4.ExecuteNonQuery();

                            if (DebugActiv == 1)
                            {
                                DebugLog += "Selectstring Insert B4: " + selectstrinsertnewb4 + Environment.NewLine;
                            }
                        }
                    }
                    else
                    {
                        // A column added without a type is a string column, which holds the number
                        // as text in resultCS.xml.
                        tableCS.Columns.Add(new DataColumn("RecordsAffected"));
                        dsCS.Tables.Add(tableCS);

                        DataRow dr = tableCS.NewRow();
                        // Stores the reader's RecordsAffected value as it stands when this result
                        // set is reached.
                        dr[0] = drCS.RecordsAffected;
                        tableCS.Rows.Add(dr);
                    }


                } while (drCS.NextResult());

                return true;
            }
            catch (SqlException se)
            {
                // Closing the connection also ends the reader, so no further result sets are read.
                CloseConnectionCS();
                Console.WriteLine("UNDETERMINED:" + se.Message);
                return false;
            }
        }

        /// <summary>
        /// Overwrites the file on every run, even when dsCS is empty after a failure. WriteSchema
        /// embeds the column types, so the XML can be read back with its types.
        /// </summary>
        public static void WriteDatasetToXmlCS(String path)
        {
            StreamWriter sw = new StreamWriter(path);
            dsCS.WriteXml(sw, XmlWriteMode.WriteSchema);
            sw.Close();
        }

        /// <summary>
        /// The parameters hide the static fields of the same names; Main passes those fields in. A
        /// count of 1 uses the singular text and any higher count the plural text.
        /// </summary>
        public static void PrintStatusCS(int countercs, String resultcs)
        {
            // Any copied row reports DOWN, so the monitoring system raises the message. No rows
            // reports UP.
            if (countercs == 1)
            {
                Console.WriteLine("DOWN:" + countercs.ToString() + " neuer Eintrag von CS-DB in B4-DB geschrieben " + resultcs);

                if (DebugActiv == 1)
                {
                    DebugLog += Environment.NewLine;
                    DebugLog += "Result schreiben      : " + "DOWN:" + countercs.ToString() + " neuer Eintrag von CS-DB in B4-DB geschrieben " + resultcs + Environment.NewLine;
                }
            }
            else if (countercs > 1)
            {
                Console.WriteLine("DOWN:" + countercs.ToString() + " neue Eintraege von CS-DB in B4-DB geschrieben " + resultcs);

                if (DebugActiv == 1)
                {
                    DebugLog += Environment.NewLine;
                    DebugLog += "Result schreiben      : " + "DOWN:" + countercs.ToString() + " neue Eintraege von CS-DB in B4-DB geschrieben " + resultcs + Environment.NewLine;
                }
            }
            else
            {

                Console.WriteLine("UP:Keine neuen Eintraege in CS-DB zum schreiben in B4-DB gefunden");

                if (DebugActiv == 1)
                {
                    DebugLog += Environment.NewLine;
                    DebugLog += "Result schreiben      : " + "UP:Keine neuen Eintraege in CS-DB zum schreiben in B4-DB gefunden " + resultcs + Environment.NewLine;
                }
            }
        }

        /// <summary>
        /// Builds the B4 connection string by the same rules as the CS one, but passes it to
        /// SqlConnection directly without the builder.
        /// </summary>
        public static bool MakeConnectionInsertB4()
        {
            String connectdb = string.Empty;

            if (portb4 == "0")
            {
                if ((dbserverb4 != String.Empty) & (instanzb4 == String.Empty))
                {
                    connectdb = "Data Source=" + dbserverb4 + ";Initial Catalog=" + databaseb4 + ";User Id=" + userb4 + ";Password=" + passwordb4;
                }
                else
                {
                    connectdb = "Data Source=" + dbserverb4 + "\\" + instanzb4 + ";Initial Catalog=" + databaseb4 + ";User Id=" + userb4 + ";Password=" + passwordb4;
                }
            }
            else
            {
                if ((dbserverb4 != String.Empty) & (instanzb4 == String.Empty))
                {
                    connectdb = "Data Source=tcp:" + dbserverb4 + "," + portb4 + ";Initial Catalog=" + databaseb4 + ";User ID=" + userb4 + ";Password=" + passwordb4;
                }
                else
                {
                    connectdb = "Data Source=tcp:" + dbserverb4 + "\\" + instanzb4 + "," + portb4 + ";Initial Catalog=" + databaseb4 + ";User ID=" + userb4 + ";Password=" + passwordb4;
                }
            }

            // The connection of an earlier result set is closed first.
            if (mssqlconnB4 != null)
            {
                mssqlconnB4.Close();
            }

            // The new connection replaces the static field, so the later inserts and
            // CloseConnectionB4 use the most recent one.
            mssqlconnB4 = new SqlConnection(connectdb);

            try
            {
                mssqlconnB4.Open();

                if (DebugActiv == 1)
                {
                    DebugLog += "Connectstring B4      : " + connectdb.Replace(";Password=" + passwordb4, ";Password=********") + Environment.NewLine;
                    DebugLog += "Connect B4-DB         : " + "Connection opened" + Environment.NewLine;
                }

                return true;
            }
            catch (SqlException se)
            {
                // The failure is printed, and the caller copies nothing.
                CloseConnectionB4();
                Console.WriteLine("UNDETERMINED:" + se.Message);
                return false;
            }
        }

        /// <summary>
        /// Like CloseConnectionCS, it prints any exception as UNDETERMINED instead of throwing, so
        /// repeated calls are tolerated.
        /// </summary>
        public static void CloseConnectionB4()
        {
            try
            {
                mssqlconnB4.Close();
                mssqlconnB4.Dispose();

                if (DebugActiv == 1)
                {
                    DebugLog += "Disconnect B4-DB      : " + "Connection closed" + Environment.NewLine;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("UNDETERMINED:" + e.Message);
            }
        }

        /// <summary>
        /// Rewrites time.dat and, in debug mode, writes the collected log. It then closes both
        /// connections again.
        /// </summary>
        public static void UpdateConfigFile()
        {
            TimeFile time = new TimeFile();

            // This value is read back at the next start by Convert.ToDateTime, so it must stay in
            // a format the current culture can parse. A failed run keeps the Lastcheck read from
            // time.dat.
            if (checkok)
            {
                lastcheck = DateTime.Now.ToString();
            }

            time.Lastcheck = lastcheck;

            // FileMode.Create empties an existing time.dat or creates a new one. The file holds
            // only the serialized TimeFile.
            FileStream writertime = new FileStream(basedir + "time.dat", FileMode.Create, FileAccess.Write);
            XmlSerializer serializertime = new XmlSerializer(typeof(TimeFile));
            serializertime.Serialize(writertime, time);
            writertime.Flush();
            writertime.Close();


            if (DebugActiv == 1)
            {
                //LogDatei string erstellen
                //***************************************************

                DebugLog += "Neuer Lastcheck       : " + lastcheck + Environment.NewLine;

                //Datum fuer Logdatei formatieren
                String jahrlog = DateTime.Now.Year.ToString();
                // Each part calls DateTime.Now again, so the parts can come from slightly
                // different moments. Hour is 0 to 23.
                String monatlog = DateTime.Now.Month.ToString();
                String taglog = DateTime.Now.Day.ToString();
                String stundelog = DateTime.Now.Hour.ToString();
                String minutelog = DateTime.Now.Minute.ToString();
                String sekundelog = DateTime.Now.Second.ToString();

                // Pads single digits to two, for example month 3 to "03" and hour 9 to "09". This
                // gives a name of the form Debug_yyyyMMdd_HHmmss.log.
                if (monatlog.Length == 1)
                {
                    monatlog = "0" + monatlog;
                }
                if (taglog.Length == 1)
                {
                    taglog = "0" + taglog;
                }
                if (stundelog.Length == 1)
                {
                    stundelog = "0" + stundelog;
                }
                if (minutelog.Length == 1)
                {
                    minutelog = "0" + minutelog;
                }
                if (sekundelog.Length == 1)
                {
                    sekundelog = "0" + sekundelog;
                }

                //Result in LogDatei schreiben
                //***************************************************
                File.WriteAllText(basedir + "Debug_" + jahrlog + monatlog + taglog + "_" + stundelog + minutelog + sekundelog + ".log", DebugLog);
            }

            // Main's finally has already closed both connections. These calls rely on the catch
            // blocks in the close methods.
            CloseConnectionCS();
            CloseConnectionB4();
        }
    }

    //Klasse config.dat - Speicherort der Config Datei
    [Serializable()]
    public class ConfigFile
    {
        /// <summary>
        /// XmlSerializer reads and writes these values through the public properties below. The
        /// property names are the element names in config.dat.
        /// </summary>
        private string dbservercs;
        private string instanzcs;
        private string databasecs;
        private string portcs;
        private string usercs;
        /// <summary>
        /// Holds Base64 ciphertext produced by SecurePassword.Crypt, not the password itself. The
        /// same holds for passwordb4.
        /// </summary>
        private string passwordcs;
        private string selectstrcs;
        private string dbserverb4;
        private string instanzb4;
        private string databaseb4;
        private string portb4;
        private string userb4;
        private string passwordb4;
        private string selectstrinsertb4;
        private string selectstrb4;
        /// <summary>
        /// Minutes, as text. Main multiplies the parsed value by 60 to cap the seconds placed in
        /// the CS query.
        /// </summary>
        private string maxtime;

        public string DBServerCS
        {
            get { return dbservercs; }
            set { dbservercs = value; }
        }

        public string InstanzCS
        {
            get { return instanzcs; }
            set { instanzcs = value; }
        }

        public string DatabaseCS
        {
            get { return databasecs; }
            set { databasecs = value; }
        }

        public string PortCS
        {
            get { return portcs; }
            set { portcs = value; }
        }

        public string UserCS
        {
            get { return usercs; }
            set { usercs = value; }
        }

        public string PasswordCS
        {
            get { return passwordcs; }
            set { passwordcs = value; }
        }

        public string SelectstrCS
        {
            get { return selectstrcs; }
            set { selectstrcs = value; }
        }

        public string DBServerB4
        {
            get { return dbserverb4; }
            set { dbserverb4 = value; }
        }

        public string InstanzB4
        {
            get { return instanzb4; }
            set { instanzb4 = value; }
        }

        public string DatabaseB4
        {
            get { return databaseb4; }
            set { databaseb4 = value; }
        }

        public string PortB4
        {
            get { return portb4; }
            set { portb4 = value; }
        }

        public string UserB4
        {
            get { return userb4; }
            set { userb4 = value; }
        }

        public string PasswordB4
        {
            get { return passwordb4; }
            set { passwordb4 = value; }
        }

        public string SelectstrinsertB4
        {
            get { return selectstrinsertb4; }
            set { selectstrinsertb4 = value; }
        }

        public string SelectstrB4
        {
            get { return selectstrb4; }
            set { selectstrb4 = value; }
        }

        public string Maxtime
        {
            get { return maxtime; }
            set { maxtime = value; }
        }
    }

    //Klasse time.dat - Speicherort der Time File
    public class TimeFile
    {
        /// <summary>
        /// Holds DateTime.Now.ToString() text under the current culture. Main parses it with
        /// Convert.ToDateTime.
        /// </summary>
        private string lastcheck;

        public string Lastcheck
        {
            get { return lastcheck; }
            set { lastcheck = value; }
        }
    }

    /// <summary>
    /// Encrypts and decrypts strings with RijndaelManaged at its default 128-bit block size. The
    /// key is the 16-byte MD5 hash of the UTF-8 passphrase, which selects a 128-bit key. The stored
    /// form is Base64 of the IV followed by the ciphertext.
    /// </summary>
    public class SecurePassword
    {
        public string Crypt(string str, string pw)
        {
            RijndaelManaged rijndael = new RijndaelManaged();
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

            byte[] byteKey = md5.ComputeHash(Encoding.UTF8.GetBytes(pw));
            md5.Clear();

            rijndael.Key = byteKey;
            // A new random IV is made on every call, so encrypting the same text twice gives
            // different Base64 results. Both still decrypt to the same value.
            rijndael.GenerateIV();
            byte[] byteIV = rijndael.IV;

            MemoryStream outputStream = new MemoryStream();
            // The IV is written first so DeCrypt can take it from the first 16 bytes.
            outputStream.Write(byteIV, 0, byteIV.Length);

            CryptoStream cryptoStream = new CryptoStream(outputStream, rijndael.CreateEncryptor(),CryptoStreamMode.Write);

            byte[] byteStr = Encoding.UTF8.GetBytes(str);
            cryptoStream.Write(byteStr, 0, byteStr.Length);
            cryptoStream.FlushFinalBlock();

            // FlushFinalBlock has already written the padded last block, so ToArray returns the IV
            // plus the complete ciphertext.
            byte[] encryptedData = outputStream.ToArray();
            cryptoStream.Close();

            rijndael.Clear();

            return Convert.ToBase64String(encryptedData);
        }

        public string DeCrypt(string str, string pw)
        {
            RijndaelManaged rijndael = new RijndaelManaged();
            // 16 bytes is the default RijndaelManaged block size, which is the IV length Crypt
            // writes.
            int ivLength = 16;
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

            byte[] byteKey = md5.ComputeHash(Encoding.UTF8.GetBytes(pw));
            md5.Clear();

            // Input that is not valid Base64 throws FormatException here.
            byte[] byteData = Convert.FromBase64String(str);
            MemoryStream inputStream = new MemoryStream(byteData);

            byte[] byteIV = new byte[ivLength];
            // After this read the stream is positioned at the first ciphertext byte, so the
            // CryptoStream starts at the ciphertext.
            inputStream.Read(byteIV, 0, ivLength);
            rijndael.IV = byteIV;
            rijndael.Key = byteKey;

            CryptoStream cryptoStream = new CryptoStream(inputStream, rijndael.CreateDecryptor(), CryptoStreamMode.Read);

            // The plaintext without padding is never longer than the ciphertext, so this buffer is
            // large enough. For example, 48 input bytes (16 IV plus 32 ciphertext) give a 33-byte
            // buffer.
            byte[] decryptedData = new byte[inputStream.Length - ivLength + 1];
            // A wrong key or damaged ciphertext normally fails the padding check and throws
            // CryptographicException.
            int decryptedCount = cryptoStream.Read(decryptedData, 0, decryptedData.Length);

            cryptoStream.Close();
            rijndael.Clear();

            // Only decryptedCount bytes are decoded, so the unused end of the buffer does not
            // appear in the result.
            return Encoding.UTF8.GetString(decryptedData, 0, decryptedCount);
        }
    }
}
