using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using SqlServerStandIn;

namespace Tests
{
    /// <summary>
    /// The stand-in, started once for all tests on the port that the sample config.dat files use
    /// (Port "0" on localhost: 1433), with their sample login. Each test makes its own databases.
    /// </summary>
    public static class StandIn
    {
        public static readonly string Root = FindRoot();
        public static readonly string DataFolder = Directory.CreateTempSubdirectory("standin").FullName;
        private static readonly StandInServer Server = Start();

        private static StandInServer Start()
        {
            var server = new StandInServer(DataFolder, 1433, "b4check", "Sample-Pass1");
            server.Start();
            return server;
        }

        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "b4MK.slnx")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>A new database from db/&lt;schema&gt;.sql (none for ""), by its name.</summary>
        public static string Database(string schema)
        {
            GC.KeepAlive(Server);
            string name = "T" + Guid.NewGuid().ToString("N");
            Execute(name, schema == "" ? "VACUUM" : File.ReadAllText(Path.Combine(Root, "db", schema + ".sql")));
            return name;
        }

        private static SqliteConnection Open(string database)
        {
            var db = new SqliteConnection("Data Source=" + Path.Combine(DataFolder, database + ".db"));
            db.Open();
            return db;
        }

        public static void Execute(string database, string sql, params object[] values)
        {
            using SqliteConnection db = Open(database);
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("$" + i, values[i]);
            cmd.ExecuteNonQuery();
        }

        public static string[] Rows(string database, string sql)
        {
            using SqliteConnection db = Open(database);
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            using var reader = cmd.ExecuteReader();
            var rows = new System.Collections.Generic.List<string>();
            while (reader.Read())
                rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetString)));
            return rows.ToArray();
        }

        public static string Ago(int minutes) =>
            DateTime.Now.AddMinutes(-minutes).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>One program's output folder, copied for one test, run under mono.</summary>
    public sealed class ExeRun
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("run").FullName;
        private readonly string exe;

        public ExeRun(string project, string exe)
        {
            this.exe = exe;
            string configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
            string output = Path.Combine(StandIn.Root, project, "bin", configuration, "net48");
            // The exe from the output folder, the sample files from the project: nothing that a run
            // by hand left in the output folder counts.
            File.Copy(Path.Combine(output, exe), Path.Combine(Dir, exe));
            foreach (string file in new[] { "config.dat", "time.dat" })
                File.Copy(Path.Combine(StandIn.Root, project, file), Path.Combine(Dir, file));
        }

        public static ExeRun Ctrl() => new ExeRun("001_b4MKCtrlOutCS", "b4_MK_Ctrl_Out_CS.exe");
        public static ExeRun Msg() => new ExeRun("002_b4MKMsgOutCSB4", "b4_MK_Msg_Out_CSB4.exe");

        /// <summary>Sets config.dat elements: name, value, name, value ...</summary>
        public ExeRun Config(params string[] pairs)
        {
            string path = Path.Combine(Dir, "config.dat");
            XDocument config = XDocument.Load(path);
            for (int i = 0; i < pairs.Length; i += 2)
                config.Root.Element(pairs[i]).Value = pairs[i + 1];
            config.Save(path);
            return this;
        }

        public ExeRun Lastcheck(int minutesAgo)
        {
            string path = Path.Combine(Dir, "time.dat");
            XDocument time = XDocument.Load(path);
            time.Root.Element("Lastcheck").Value = StandIn.Ago(minutesAgo);
            time.Save(path);
            return this;
        }

        public DateTime WrittenLastcheck() => DateTime.Parse(
            XDocument.Load(Path.Combine(Dir, "time.dat")).Root.Element("Lastcheck").Value, CultureInfo.InvariantCulture);

        public string ReadFile(string pattern) =>
            File.ReadAllText(Directory.GetFiles(Dir, pattern).Single());

        /// <summary>Runs the exe; gives the printed lines, and checks the exit code 0.</summary>
        public string[] Run(params string[] args)
        {
            var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(Dir, exe));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            // The invariant culture, so that the test can read the Lastcheck that the program writes.
            start.Environment["LANG"] = "C";
            start.Environment.Remove("LC_ALL");
            using Process process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(60000))
                throw new TimeoutException(exe);
            if (process.ExitCode != 0)
                throw new Exception(exe + " exited with " + process.ExitCode + ": " + output);
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
