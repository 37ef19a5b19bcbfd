using System;
using System.IO;
using Xunit;
using static Tests.StandIn;

namespace Tests
{
    public class CtrlOutTests
    {
        /// <summary>
        /// Makes a new database from db/CS.sql and inserts one Controls row per tuple, with 'S1'
        /// and 'R1' first and the key built as "CK-" plus the reference, so ("REF-30", t) prints as
        /// S1#R1#REF-30#CK-REF-30#t.
        /// </summary>
        private static string ControlsDatabase(params (string reference, string transmitTime)[] rows)
        {
            string cs = Database("CS");
            foreach (var (reference, transmitTime) in rows)
                Execute(cs, "INSERT INTO Controls VALUES ('S1', 'R1', $0, $1, $2)", reference, "CK-" + reference, transmitTime);
            return cs;
        }

        [Fact]
        public void BothPrograms_WithoutConfigOrTimeFile_PrintUndeterminedAndExitZero()
        {
            foreach (string missing in new[] { "config.dat", "time.dat" })
                foreach (var (run, tool) in new[] { (ExeRun.Ctrl(), "b4_MK_Ctrl_Out_CS"), (ExeRun.Msg(), "b4_MK_Msg_Out_CSB4") })
                {
                    // Each pass uses a fresh copy, so only the one named file is missing; either
                    // gap must give the same single UNDETERMINED line, and Run also demands exit
                    // code 0.
                    File.Delete(Path.Combine(run.Dir, missing));
                    Assert.Equal(new[] { "UNDETERMINED:Config muss ueber das Programm \"" + tool + "_Configuration.exe\" erstellt werden" }, run.Run());
                }
        }

        [Fact]
        public void Check_MaxtimeCapsTheWindow_SingularLine_ResultXmlAndTimeDat()
        {
            string t30 = Ago(30);
            string cs = ControlsDatabase(("REF-90", Ago(90)), ("REF-30", t30));
            // A Lastcheck 120 minutes back would take both rows, but Maxtime 60 cuts the window so
            // the row from 90 minutes ago drops out and the one from 30 stays.
            ExeRun run = ExeRun.Ctrl().Config("Database", cs, "Maxtime", "60").Lastcheck(120);

            string[] lines = run.Run();

            Assert.Equal("DOWN:1 neue Control in CS-DB gefunden S1#R1#REF-30#CK-REF-30#" + t30 + ";", lines[0]);
            string xml = run.ReadFile("result.xml");
            Assert.Contains("<Datenaustauschreferenz>REF-30</Datenaustauschreferenz>", xml);
            Assert.DoesNotContain("REF-90", xml);
            Assert.InRange(run.WrittenLastcheck(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void Check_PluralLine_ThenUpFromTheNewTimeDat()
        {
            string t20 = Ago(20), t10 = Ago(10);
            string cs = ControlsDatabase(("REF-A", t20), ("REF-B", t10));
            ExeRun run = ExeRun.Ctrl().Config("Database", cs).Lastcheck(30);

            Assert.Equal("DOWN:2 neue Controls in CS-DB gefunden S1#R1#REF-A#CK-REF-A#" + t20 + ";S1#R1#REF-B#CK-REF-B#" + t10 + ";",
                         run.Run()[0]);
            // The first run moved Lastcheck up to its own time, so the second sees no row newer
            // than that.
            Assert.Equal(new[] { "UP:Keine neuen Controls in CS-DB gefunden" }, run.Run());
        }

        [Fact]
        public void Debug_WritesLogWithMaskedPassword()
        {
            ExeRun run = ExeRun.Ctrl().Config("Database", ControlsDatabase(("REF-D", Ago(5)))).Lastcheck(30);

            run.Run("Debug");

            string log = run.ReadFile("Debug_*.log");
            Assert.Contains("Connectstring         : Data Source=localhost;Initial Catalog=", log);
            Assert.Contains("Password=********", log);
            Assert.DoesNotContain("Sample-Pass1", log);
            Assert.Contains("Result Einzeln 1      : S1#R1#REF-D#CK-REF-D#", log);
            Assert.Contains("Neuer Lastcheck       : ", log);
        }

        [Fact]
        public void ConnectionForms_ReachTheStandIn()
        {
            string cs = Database("CS");
            foreach (var (instance, port) in new[] { ("INST", "0"), ("", "1433"), ("INST", "1433") })
                Assert.StartsWith("UP:", ExeRun.Ctrl().Config("Database", cs, "Instanz", instance, "Port", port).Run()[0]);

            ExeRun msg = ExeRun.Msg().Config("DatabaseCS", cs, "PortCS", "1433", "DatabaseB4", Database("B4"), "PortB4", "1433");
            Assert.StartsWith("UP:", msg.Run()[0]);
        }

        [Fact]
        public void Failures_PrintUndetermined_AndStillWriteTheFiles()
        {
            string cs = ControlsDatabase(("REF-F", Ago(5)));
            ExeRun login = ExeRun.Ctrl().Config("Database", cs, "User", "nobody").Lastcheck(30);
            Assert.Equal("UNDETERMINED:Login failed for user 'nobody'.", login.Run()[0]);
            // time.dat is written, but keeps the Lastcheck, so the next run looks at the window again.
            Assert.InRange(login.WrittenLastcheck(), DateTime.Now.AddMinutes(-31), DateTime.Now.AddMinutes(-29));
            Assert.True(File.Exists(Path.Combine(login.Dir, "result.xml")));

            ExeRun query = ExeRun.Ctrl().Config("Database", cs, "Selectstr", "SELECT * FROM Missing");
            Assert.Equal("UNDETERMINED:SQLite Error 1: 'no such table: Missing'.", query.Run()[0]);

            // An error after the first result set gives no status from the rows read before it.
            ExeRun midRead = ExeRun.Ctrl().Config("Database", cs, "Selectstr", "SELECT * FROM Controls; SELECT * FROM Missing").Lastcheck(30);
            string[] lines = midRead.Run();
            Assert.Equal("UNDETERMINED:SQLite Error 1: 'no such table: Missing'.", lines[0]);
            Assert.DoesNotContain(lines, line => line.StartsWith("DOWN:"));
            Assert.InRange(midRead.WrittenLastcheck(), DateTime.Now.AddMinutes(-31), DateTime.Now.AddMinutes(-29));
        }
    }
}
