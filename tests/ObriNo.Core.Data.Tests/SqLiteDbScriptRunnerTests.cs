/*
 * Drives SqLiteDbScriptRunner against a throwaway folder, since xUnit builds a new instance, and
 * so a new root, for each test. The root holds a sqlite folder of numbered scripts, and the
 * runner's timing database sits under root/Data. Tests add scripts, call CreateDatabaseIfNotExists
 * before UpgradeDb, and read results through the runner's own CreateConnection. The backup and
 * restore tests also point the config and temp folders into the root, and Dispose restores those
 * variables and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using ObriNo.Core.Infrastructure.Logging;
using Xunit;

namespace ObriNo.Core.Data.Tests
{
    public class SqLiteDbScriptRunnerTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "dbrunner-" + Guid.NewGuid().ToString("N"));
        private readonly SqLiteDbScriptRunner _runner;
        /// <summary>
        /// These are captured when the test object is built, before any test changes them, so
        /// Dispose can put them back even for tests that never touch them.
        /// </summary>
        private readonly string _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly string _previousTemp = Environment.GetEnvironmentVariable("TMPDIR");

        public SqLiteDbScriptRunnerTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "sqlite"));
            _runner = new SqLiteDbScriptRunner(NullLogger.Instance, Path.Combine(_root, "Data", "timing.db3"), _root, false);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
            Environment.SetEnvironmentVariable("TMPDIR", _previousTemp);
            // Pooled SQLite connections can keep the database files open, and an open file would
            // make deleting the folder fail.
            SQLiteConnection.ClearAllPools();
            Directory.Delete(_root, true);
        }

        private void AddScript(string name, string sql)
        {
            File.WriteAllText(Path.Combine(_root, "sqlite", name), sql);
        }

        /// <summary>
        /// Returns the first column of each row as text, in the query's order, so the assertions
        /// can compare plain string arrays.
        /// </summary>
        private List<string> Query(string sql)
        {
            var values = new List<string>();
            using (var connection = _runner.CreateConnection())
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            values.Add(Convert.ToString(reader.GetValue(0)));
                        }
                    }
                }
            }

            return values;
        }

        [Fact]
        public void Creates_a_database_and_upgrades_it_with_only_the_new_scripts()
        {
            AddScript("001_decoder.sql", "CREATE TABLE Decoder (Id INTEGER PRIMARY KEY, Name TEXT); INSERT INTO Decoder (Name) VALUES ('Loop 1');");
            _runner.CreateDatabaseIfNotExists();
            _runner.UpgradeDb();

            // If UpgradeDb ran 001 again, its CREATE TABLE Decoder would fail on the existing
            // table, so two names and two recorded scripts show that only 002 ran.
            AddScript("002_printer.sql", "CREATE TABLE Printer (Id INTEGER PRIMARY KEY, Name TEXT); INSERT INTO Decoder (Name) VALUES ('Loop 2');");
            _runner.UpgradeDb();

            Assert.Equal(new[] { "Loop 1", "Loop 2" }, Query("SELECT Name FROM Decoder ORDER BY Id"));
            Assert.Equal(new[] { "001_decoder.sql", "002_printer.sql" }, Query("SELECT ScriptName FROM Scripts ORDER BY ScriptName"));
        }

        [Fact]
        public void A_failing_script_leaves_no_trace_and_stops_the_upgrade()
        {
            AddScript("001_decoder.sql", "CREATE TABLE Decoder (Id INTEGER PRIMARY KEY, Name TEXT);");
            // The CREATE TABLE succeeds before the INSERT fails, so the absent Printer table in
            // the last assertion shows that the script's work is rolled back, and the absent Loop
            // table shows that 003 never ran.
            AddScript("002_broken.sql", "CREATE TABLE Printer (Id INTEGER PRIMARY KEY); INSERT INTO Missing VALUES (1);");
            AddScript("003_loop.sql", "CREATE TABLE Loop (Id INTEGER PRIMARY KEY);");
            _runner.CreateDatabaseIfNotExists();

            // Assert.Throws matches the exact type, so the runner must throw a plain Exception and
            // not a subclass.
            var error = Assert.Throws<Exception>(() => _runner.UpgradeDb());

            Assert.Equal("Error executing script 002_broken.sql", error.Message);
            Assert.Equal(new[] { "001_decoder.sql" }, Query("SELECT ScriptName FROM Scripts"));
            Assert.Equal(new[] { "Decoder", "Scripts" }, Query("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name"));
        }

        /// <summary>
        /// Points app data (where web.db lives) and the temp folder into this test's folder, and
        /// creates a timing database holding one decoder named <paramref name="decoder"/>.
        /// </summary>
        private void UseTestFolders(string decoder)
        {
            // On Unix, .NET takes the application data folder from XDG_CONFIG_HOME and
            // Path.GetTempPath from TMPDIR, which is why web.db is expected under
            // root/ObriNo/Data.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _root);
            Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(_root, "tmp")).FullName);
            Directory.CreateDirectory(Path.Combine(_root, "ObriNo", "Data"));
            AddScript("001_decoder.sql", $"CREATE TABLE Decoder (Id INTEGER PRIMARY KEY, Name TEXT); INSERT INTO Decoder (Name) VALUES ('{decoder}');");
            _runner.CreateDatabaseIfNotExists();
            _runner.UpgradeDb();
        }

        [Fact]
        public void Two_backups_in_the_same_minute_are_both_kept()
        {
            UseTestFolders("Loop 1");
            var backups = Path.Combine(_root, "backups");

            // Both calls fall within the same minute, so the two backup file names must differ by
            // more than the minute.
            _runner.BackupDb(backups);
            _runner.BackupDb(backups);

            Assert.Equal(2, Directory.GetFiles(backups, "timing-*.zip").Length);
        }

        [Fact]
        public void Restoring_a_plain_timing_database_replaces_the_timing_data_only()
        {
            UseTestFolders("Loop 1");
            using (var web = new SQLiteConnection($"Data Source={Path.Combine(_root, "ObriNo", "Data", "web.db")}"))
            {
                web.Open();
                using (var command = web.CreateCommand())
                {
                    command.CommandText = "CREATE TABLE WebUser (Name TEXT); INSERT INTO WebUser VALUES ('admin');";
                    command.ExecuteNonQuery();
                }
            }
            var other = new SqLiteDbScriptRunner(NullLogger.Instance, Path.Combine(_root, "other.db3"), _root, false);
            other.CreateDatabaseIfNotExists();
            // Rewriting 001 does not change the database _runner already upgraded; it only gives
            // the second database a different decoder, 'Loop 9'.
            File.WriteAllText(Path.Combine(_root, "sqlite", "001_decoder.sql"), "CREATE TABLE Decoder (Id INTEGER PRIMARY KEY, Name TEXT); INSERT INTO Decoder (Name) VALUES ('Loop 9');");
            other.UpgradeDb();
            // Clears the pool so that no pooled connection still holds other.db3 when the restore
            // reads it.
            SQLiteConnection.ClearAllPools();

            // The source is a bare .db3 file rather than a backup zip, and afterwards only Loop 9
            // remains, so the timing data was replaced and not merged.
            _runner.RestoreDb(Path.Combine(_root, "other.db3"), false);

            Assert.Equal(new[] { "Loop 9" }, Query("SELECT Name FROM Decoder"));
        }
    }
}
