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

        public SqLiteDbScriptRunnerTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "sqlite"));
            _runner = new SqLiteDbScriptRunner(NullLogger.Instance, Path.Combine(_root, "Data", "timing.db3"), _root, false);
        }

        public void Dispose()
        {
            SQLiteConnection.ClearAllPools();
            Directory.Delete(_root, true);
        }

        private void AddScript(string name, string sql)
        {
            File.WriteAllText(Path.Combine(_root, "sqlite", name), sql);
        }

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

            AddScript("002_printer.sql", "CREATE TABLE Printer (Id INTEGER PRIMARY KEY, Name TEXT); INSERT INTO Decoder (Name) VALUES ('Loop 2');");
            _runner.UpgradeDb();

            Assert.Equal(new[] { "Loop 1", "Loop 2" }, Query("SELECT Name FROM Decoder ORDER BY Id"));
            Assert.Equal(new[] { "001_decoder.sql", "002_printer.sql" }, Query("SELECT ScriptName FROM Scripts ORDER BY ScriptName"));
        }

        [Fact]
        public void A_failing_script_leaves_no_trace_and_stops_the_upgrade()
        {
            AddScript("001_decoder.sql", "CREATE TABLE Decoder (Id INTEGER PRIMARY KEY, Name TEXT);");
            AddScript("002_broken.sql", "CREATE TABLE Printer (Id INTEGER PRIMARY KEY); INSERT INTO Missing VALUES (1);");
            AddScript("003_loop.sql", "CREATE TABLE Loop (Id INTEGER PRIMARY KEY);");
            _runner.CreateDatabaseIfNotExists();

            var error = Assert.Throws<Exception>(() => _runner.UpgradeDb());

            Assert.Equal("Error executing script 002_broken.sql", error.Message);
            Assert.Equal(new[] { "001_decoder.sql" }, Query("SELECT ScriptName FROM Scripts"));
            Assert.Equal(new[] { "Decoder", "Scripts" }, Query("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name"));
        }
    }
}
