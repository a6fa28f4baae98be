/*
 * Tests the SQLite helper class against a real database file in a new temporary folder. The
 * constructor gives each test its own folder, connection and helper, and Dispose closes the
 * connection before removing the folder. The tests cover the file check, single-value selects,
 * loading a DataTable by key, and rewriting dates.
 */
using System;
using System.Data;
using System.IO;
using SQLite;
using SYMETIX_SQLiteTools;
using Xunit;

namespace Tests
{
    // The SQLite helpers under LanveTra (start-up DB check, selects, integration of downloaded tables).
    public class SQLiteToolsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own uniquely named
        /// temporary folder and database.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("sqltools").FullName;
        readonly SQLiteConnection cn;
        readonly SYMETIX_SQLiteTools_Android sql;

        public SQLiteToolsTests()
        {
            // With storeDateTimeAsTicks set to false, sqlite-net stores DateTime values as text
            // instead of ticks.
            cn = new SQLiteConnection(Path.Combine(dir, "BonsSAV.db"), storeDateTimeAsTicks: false);
            cn.Execute("CREATE TABLE Articles (Reference TEXT, Designation TEXT, Prix REAL)");
            sql = new SYMETIX_SQLiteTools_Android(cn);
        }

        /// <summary>
        /// The connection is closed first so the database file is not held open while the folder is
        /// deleted recursively.
        /// </summary>
        public void Dispose() { cn.Close(); Directory.Delete(dir, true); }

        [Fact]
        public void CheckDBTakesAMissingFileAsSoundAndAGarbledOneAsCorrupt()
        {
            // A path with no file counts as sound, and so does the real, empty database; a text
            // file that only starts like the SQLite header is reported corrupt.
            Assert.True(SYMETIX_SQLiteTools_Android.CheckDB(Path.Combine(dir, "absent.db")));
            Assert.True(SYMETIX_SQLiteTools_Android.CheckDB(Path.Combine(dir, "BonsSAV.db")));
            string bad = Path.Combine(dir, "bad.db");
            File.WriteAllText(bad, "SQLite format 3 but not really a database at all, just text");
            Assert.False(SYMETIX_SQLiteTools_Android.CheckDB(bad));
        }

        [Fact]
        public void GetSelectGivesEmptyTextForNoRowAndTheFirstValueOtherwise()
        {
            // No matching row gives an empty string, not null; COUNT(*) on the empty table gives
            // the text "0".
            Assert.Equal("", sql.GetSelect("SELECT Reference FROM Articles WHERE Reference = 'X'"));
            Assert.Equal("0", sql.GetSelect("SELECT COUNT(*) FROM Articles"));
        }

        [Fact]
        public void DataTableToDBInsertsThenUpdatesByKey()
        {
            var dt = new DataTable("Articles");
            dt.Columns.Add("Reference", typeof(string));
            dt.Columns.Add("Designation", typeof(string));
            dt.Rows.Add("A1", "Filtre");
            dt.Rows.Add("B2", "Joint d'étanchéité");
            // Both rows are new, so this pass inserts them. The second pass, with INSERT or IGNORE
            // then UPDATE, finds A1 by the Reference key and rewrites only its Designation, so the
            // count stays at two.
            sql.DataTableToDB(dataTable: dt, pKeyColIsId: false, pUseKeysForUpdate: true, pUnivKeysForUpdate: "Reference", pPrgBar: null, pCleanVarChar: true, pOnlyUpdates: true, pUseINSERTorIGNOREthenUPDATE: false);

            dt.Rows.Clear();
            dt.Rows.Add("A1", "Filtre à huile");
            sql.DataTableToDB(dataTable: dt, pKeyColIsId: false, pUseKeysForUpdate: true, pUnivKeysForUpdate: "Reference", pPrgBar: null, pCleanVarChar: true, pOnlyUpdates: true, pUseINSERTorIGNOREthenUPDATE: true);

            Assert.Equal("2", sql.GetSelect("SELECT COUNT(*) FROM Articles"));
            Assert.Equal("Filtre à huile", sql.GetSelect("SELECT Designation FROM Articles WHERE Reference='A1'"));
            Assert.Equal("Joint d'étanchéité", sql.QueryToListOfDictionary("SELECT * FROM Articles WHERE Reference='B2'")[0]["Designation"]);
        }

        [Fact]
        public void CleanDateWritesIsoText()
        {
            cn.Execute("CREATE TABLE Appels (CallID INTEGER, DateIntervention TEXT)");
            // Three stored forms: the current culture's DateTime.ToString text, ISO text with a T
            // and seven fraction digits, and NULL. CleanDate is expected to turn the first two
            // into yyyy-MM-dd HH:mm:ss and to leave NULL as DBNull.
            cn.Execute("INSERT INTO Appels VALUES (1, ?), (2, '2024-03-05T08:30:00.0000000'), (3, NULL)", new DateTime(2024, 3, 4, 14, 0, 0).ToString());
            sql.CleanDate(pTableName: "Appels", pFieldName: "DateIntervention");
            DataTable dt = sql.QueryToDataTable("SELECT DateIntervention FROM Appels ORDER BY CallID");
            Assert.Equal(new object[] { "2024-03-04 14:00:00", "2024-03-05 08:30:00", DBNull.Value }, new[] { dt.Rows[0][0], dt.Rows[1][0], dt.Rows[2][0] });
        }
    }
}
