/*
 * Runs three exporters over a race database and reads back the files they write into a temporary
 * folder, checking columns by position. Each test instance builds its own database and folder in
 * field initialisers, and Dispose deletes both. The lap-time test builds a second database with a
 * 61.5-second lap for competitor #12 and exports while the current culture uses a comma as decimal
 * separator.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace RaceManagement.Exports.Tests
{
    public class ExportTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance per test, so each test gets a fresh database from
        /// this initialiser.
        /// </summary>
        private readonly RaceDatabase _db = new RaceDatabase();
        /// <summary>
        /// A GUID-named folder under the temp path; its full path is kept so Dispose can delete it.
        /// </summary>
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"exports-{Guid.NewGuid():N}")).FullName;

        public void Dispose()
        {
            _db.Dispose();
            // The delete is recursive because the folder still holds the exported files.
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void Results_csv_lists_the_race_in_finishing_order_and_a_non_starter_as_dns()
        {
            using (var session = _db.OpenReadOnly())
            {
                var evt = session.Get<RaceManagement.Core.Model.Event>(_db.EventId);
                new ResultsExport(session, _folder, evt).Export();
            }

            // Rows are split on every comma, so each asserted field must itself contain no comma.
            var rows = File.ReadAllLines(Path.Combine(_folder, "Results.txt")).Select(l => l.Split(',')).ToList();

            Assert.Equal("RaceNo", rows[0][0]);
            // RaceNo, RaceName, RaceText, Pos, Number, Class, Name, ..., Laps (column 10)
            Assert.Equal(new[] { "1", "7", "JR", "Ann van Dijk", "3" }, new[] { rows[1][3], rows[1][4], rows[1][5], rows[1][6], rows[1][10] });
            // Second place is #12, whose one-word name is written as it stands, also with 3 laps;
            // the class column is not checked for this row.
            Assert.Equal(new[] { "2", "12", "Smith", "3" }, new[] { rows[2][3], rows[2][4], rows[2][6], rows[2][10] });
            // The non-starter is matched by name rather than by row index, so the test does not
            // pin down where its row appears.
            Assert.Contains(rows.Skip(1), r => r[6] == "Bob Jones" && r[3] == "DNS");
        }

        [Fact]
        public void Lap_time_exports_write_fractional_seconds_with_a_point_in_a_comma_culture()
        {
            // This database gives #12 laps of 61.5 s instead of the default 61 s, so a fractional
            // value reaches the exports.
            using var db = new RaceDatabase(smithLapSeconds: 61.5);
            var previous = CultureInfo.CurrentCulture;
            var commaCulture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            commaCulture.NumberFormat.NumberDecimalSeparator = ",";
            // With a comma as decimal separator, culture-sensitive formatting would print 61,5,
            // which the asserts below would reject.
            CultureInfo.CurrentCulture = commaCulture;
            try
            {
                using var session = db.OpenReadOnly();
                var evt = session.Get<RaceManagement.Core.Model.Event>(db.EventId);
                new SprintLaptimesExport(session, _folder, evt).Export();
                new EnduroLaptimesExport(session, _folder, evt).Export();
            }
            finally
            {
                // Restored in finally so a throwing export cannot leave the comma culture on this
                // thread for later tests.
                CultureInfo.CurrentCulture = previous;
            }

            Assert.Contains("1,'Final',12,'Smith',61.5,61.5,61.5", File.ReadAllLines(Path.Combine(_folder, "SprintLaptimes.csv")));
            // one column per competitor in number order: 7 (Ann), then 12 (Smith)
            Assert.Equal(new[] { "60,61.5", "60,61.5", "60,61.5" }, File.ReadAllLines(Path.Combine(_folder, "EnduroLaptimes.csv")).Skip(3));
        }

        [Fact]
        public void Fia_ikr_export_splits_the_name_and_gives_the_ioc_code_of_known_countries()
        {
            using (var session = _db.OpenReadOnly())
            {
                new FiaIkrCsvExport(session, _folder, "ikr.csv", ResultType.Session, _db.SessionId).Export();
            }

            var rows = File.ReadAllLines(Path.Combine(_folder, "ikr.csv"));

            // first name, last name, country, licence; one word is a last name, NL is not known
            Assert.Equal("Ann\tvan Dijk\tGER\tL-7", rows[0]);
            // A name without a space goes wholly to the last name and leaves the first name empty;
            // a country missing from the database is written as its stored two-letter code.
            Assert.Equal("\tSmith\tNL\tL-12", rows[1]);
        }
    }
}
