/*
 * Runs b4_MK_Msg_Out_CSB4 against a CS database of Nachrichten rows and a B4 database, and checks
 * its status line, the Eingang rows it inserts, resultCS.xml, the Lastcheck in time.dat and its
 * Debug log. MessagesDatabase fills the source, ExeRun edits config.dat and time.dat and runs the
 * exe, and Rows reads B4 back with each row's columns joined by '|'.
 */
using System;
using System.Data;
using System.IO;
using Xunit;
using static Tests.StandIn;

namespace Tests
{
    public class MsgOutTests
    {
        private static string MessagesDatabase(params (string reference, string receiver, string transmitTime)[] rows)
        {
            string cs = Database("CS");
            foreach (var (reference, receiver, transmitTime) in rows)
                Execute(cs, "INSERT INTO Nachrichten VALUES ('S1', $0, $1, $2, 'ORDERS')", receiver, reference, transmitTime);
            return cs;
        }

        [Fact]
        public void Copy_InsertsEachRowIntoB4_WithStatusLinesAndResultXml()
        {
            string t30 = Ago(30), t10 = Ago(10);
            // The quote in O'Brien has to survive the copy, and the Debug test shows that values
            // are written into the INSERT text.
            string cs = MessagesDatabase(("REF-90", "R1", Ago(90)), ("REF-30", "O'Brien", t30), ("REF-10", "R2", t10));
            string b4 = Database("B4");
            ExeRun run = ExeRun.Msg().Config("DatabaseCS", cs, "DatabaseB4", b4, "Maxtime", "60").Lastcheck(120);

            Assert.Equal("DOWN:2 neue Eintraege von CS-DB in B4-DB geschrieben S1#O'Brien#REF-30#" + t30 + "#ORDERS;S1#R2#REF-10#" + t10 + "#ORDERS;",
                         run.Run()[0]);
            // Rows orders by DatumZeit, so the 30-minute-old row comes before the 10-minute-old
            // one, and REF-90 from outside the 60-minute cap is absent.
            Assert.Equal(new[] { t30 + "|REF-30|S1|O'Brien|ORDERS", t10 + "|REF-10|S1|R2|ORDERS" },
                         Rows(b4, "SELECT * FROM Eingang ORDER BY DatumZeit"));
            Assert.Contains("<Datenaustauschreferenz>REF-10</Datenaustauschreferenz>", run.ReadFile("resultCS.xml"));

            Execute(cs, "INSERT INTO Nachrichten VALUES ('S1', 'R3', 'REF-1', $0, 'ORDERS')", Ago(1));
            // Lastcheck two minutes back leaves only the new one-minute-old row, which gives the
            // singular wording.
            Assert.StartsWith("DOWN:1 neuer Eintrag von CS-DB in B4-DB geschrieben S1#R3#REF-1#", run.Lastcheck(2).Run()[0]);
            // This run starts from the Lastcheck the previous run wrote, so nothing is new.
            Assert.Equal(new[] { "UP:Keine neuen Eintraege in CS-DB zum schreiben in B4-DB gefunden" }, run.Run());
        }

        [Fact]
        public void Debug_WritesLogWithBothConnectStringsMaskedAndEachInsert()
        {
            string t5 = Ago(5);
            ExeRun run = ExeRun.Msg().Config("DatabaseCS", MessagesDatabase(("REF-D", "R1", t5)), "DatabaseB4", Database("B4")).Lastcheck(30);

            run.Run("Debug");

            string log = run.ReadFile("Debug_*.log");
            Assert.Contains("Connectstring CS      : Data Source=localhost;Initial Catalog=", log);
            Assert.Contains("Connectstring B4      : Data Source=localhost;Initial Catalog=", log);
            Assert.DoesNotContain("Sample-Pass1", log);
            Assert.Contains("Selectstring Insert B4: INSERT INTO Eingang (DatumZeit, ReferenzKey, SenderID, ReceiverID, Nachrichtentyp) VALUES ('" + t5 + "', 'REF-D', 'S1', 'R1', 'ORDERS')", log);
        }

        [Fact]
        public void Failures_LoginOrInsert_PrintUndetermined()
        {
            string cs = MessagesDatabase(("REF-X", "R1", Ago(5)), ("REF-Y", "R1", Ago(4)));
            ExeRun login = ExeRun.Msg().Config("DatabaseCS", cs, "UserCS", "nobody").Lastcheck(30);
            Assert.Equal("UNDETERMINED:Login failed for user 'nobody'.", login.Run()[0]);

            // A failed insert, or no B4 connection, copies nothing more, reports no count and keeps the
            // Lastcheck, so the next run copies the rows again.
            ExeRun insert = ExeRun.Msg().Config("DatabaseCS", cs, "DatabaseB4", Database("")).Lastcheck(30);
            string[] lines = insert.Run();
            Assert.Equal("UNDETERMINED:SQLite Error 1: 'no such table: Eingang'.", lines[0]);
            Assert.DoesNotContain(lines, line => line.StartsWith("DOWN:"));
            Assert.InRange(insert.WrittenLastcheck(), DateTime.Now.AddMinutes(-31), DateTime.Now.AddMinutes(-29));

            ExeRun b4Login = ExeRun.Msg().Config("DatabaseCS", cs, "DatabaseB4", Database("B4"), "UserB4", "nobody").Lastcheck(30);
            Assert.Equal("UNDETERMINED:Login failed for user 'nobody'.", b4Login.Run()[0]);
            Assert.InRange(b4Login.WrittenLastcheck(), DateTime.Now.AddMinutes(-31), DateTime.Now.AddMinutes(-29));
        }

        [Fact]
        public void Window_IsZeroWithMaxtimeZero()
        {
            // With Maxtime 0 the number put in for [LetzterCheck] is zero, so the query asks for
            // rows newer than now and the five-minute-old row is left out.
            ExeRun run = ExeRun.Msg().Config("DatabaseCS", MessagesDatabase(("REF-Z", "R1", Ago(5))), "DatabaseB4", Database("B4"), "Maxtime", "0",
                "SelectstrCS", "SELECT * FROM Nachrichten WHERE TransmitTime > datetime('now', 'localtime', -[LetzterCheck] || ' seconds')");

            Assert.Equal(new[] { "UP:Keine neuen Eintraege in CS-DB zum schreiben in B4-DB gefunden" }, run.Run());
        }

        [Fact]
        public void TwoResultSets_BothStayInResultXml()
        {
            string cs = MessagesDatabase(("REF-1", "R1", Ago(5)), ("REF-2", "R2", Ago(4)));
            ExeRun run = ExeRun.Msg().Config("DatabaseCS", cs, "DatabaseB4", Database("B4"),
                "SelectstrCS", "SELECT * FROM Nachrichten WHERE Empfaenger = 'R1'; SELECT * FROM Nachrichten WHERE Empfaenger = 'R2'");

            Assert.StartsWith("DOWN:2 ", run.Run()[0]);
            var result = new DataSet();
            result.ReadXml(Path.Combine(run.Dir, "resultCS.xml"));
            // Each of the two SELECT statements yields a result set, and the file must keep both
            // as separate tables.
            Assert.Equal(2, result.Tables.Count);
        }
    }
}
