/*
 * Manages one SQLite database file: it creates the file, applies .sql upgrade scripts in file-name
 * order, backs the database up together with a second web database and app-data folders into a
 * zip, and restores from such a zip or from a plain database file. Upgrades record each applied
 * script name in a Scripts table, so later runs skip those scripts. A restore first backs up the
 * current state to the temp directory. It then upgrades a copy of the source and copies its table
 * rows into the live database while holding the write lock from DbLock. Connections are built per
 * call from one connection string made in the constructor, and callers own and dispose them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using ObriNo.Core.Data.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;

namespace ObriNo.Core.Data
{
  public class SqLiteDbScriptRunner : IDbScriptRunner
  {
    private readonly ILogger _logger;
    private readonly string _dbFileName;
    private readonly string _dbScriptsRoot;
    /// <summary>
    /// When true, every connection string this class builds sets DateTimeKind to Utc, including the
    /// one used to read a restore source.
    /// </summary>
    private readonly bool _utcDates;

    public SqLiteDbScriptRunner(ILogger logger, string dbFileName, string dbScriptsRoot, bool utcDates)
    {
      _logger = logger;
      _dbFileName = dbFileName;
      _dbScriptsRoot = dbScriptsRoot;
      _utcDates = utcDates;
      // Built once and shared by CreateConnection and the upgrade run, so its pool and journal
      // settings apply to all of them.
      ConnectionString = BuildConnectionString(_dbFileName, _utcDates);
    }

    /// <summary>
    /// WAL journaling with Normal sync lets readers run while a writer commits. FailIfMissing makes
    /// opening throw if the file is absent, so CreateDatabaseIfNotExists must run before the first
    /// open. SQLite reads a negative CacheSize as kibibytes, so -8000 asks for about 8 MB of page
    /// cache per connection.
    /// </summary>
    private static string BuildConnectionString(string fileName, bool utcDates)
    {
      var b = new SQLiteConnectionStringBuilder
      {
        Version = 3,
        DataSource = fileName,
        JournalMode = SQLiteJournalModeEnum.Wal,
        SyncMode = SynchronizationModes.Normal,
        FailIfMissing = true,
        Pooling = true,
        CacheSize = -8000
      };
      // This key is not a typed builder property, so it is added as a raw key; pooled connections
      // for this string are capped at 20.
      b.Add("Max Pool Size", 20);

      if (utcDates)
        b.DateTimeKind = DateTimeKind.Utc;

      return b.ToString();
    }

    public string ConnectionString { get; }

    /// <summary>
    /// Only creates an empty file, and the tables come later from UpgradeDb. An existing file is
    /// neither checked nor changed.
    /// </summary>
    public void CreateDatabaseIfNotExists()
    {
      if (!File.Exists(_dbFileName))
      {
        if (!Directory.Exists(Path.GetDirectoryName(_dbFileName)))
          Directory.CreateDirectory(Path.GetDirectoryName(_dbFileName));
        _logger.InfoFormat("Creating database {0}", _dbFileName);
        SQLiteConnection.CreateFile(_dbFileName);
      }
    }

    public void UpgradeDb()
    {
      UpgradeDb(ConnectionString);
    }

    /// <summary>
    /// Takes the connection string as a parameter so CopyDb can upgrade a restore copy with the
    /// same scripts. A missing sqlite folder under the scripts root only logs a warning and leaves
    /// the database untouched.
    /// </summary>
    private void UpgradeDb(string connectionString)
    {
      var baseScriptDir = "sqlite";
      var installDir = Path.Combine(_dbScriptsRoot, baseScriptDir);
      _logger.Info("Running DB upgrade scripts");
      _logger.InfoFormat("installDir={0}", installDir);
      var directory = installDir;

      if (!Directory.Exists(directory))
      {
        _logger.Warn("Skipping scrips - unable to find directory '" + directory + "'");
      }
      else
      {
        // Name order is the apply order, so names must sort in dependency order, e.g. 001-init.sql
        // before 002-index.sql. The sequence is lazy and is only read inside the loop below.
        var files = new DirectoryInfo(directory).EnumerateFiles("*.sql", SearchOption.TopDirectoryOnly).OrderBy(f => f.Name);

        try
        {
          _logger.Info("Using connection string " + connectionString);
          using (var cnn = new SQLiteConnection(connectionString))
          {
            cnn.Open();
            bool exists;
            using (var cmd = cnn.CreateCommand())
            {
              cmd.CommandType = CommandType.Text;
              // A count of 1 means a Scripts table exists from earlier upgrades, and 0 means a new
              // database.
              cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='Scripts';";
              var o = cmd.ExecuteScalar();
              exists = Convert.ToInt32(o) == 1;
            }


            // The tracking table is keyed on the file name only, so renaming an applied script
            // makes it run again.
            if (!exists)
              using (var cmd = cnn.CreateCommand())
              {
                _logger.Info("Creating scripts table");
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = "CREATE TABLE Scripts (ScriptName varchar(256) NOT NULL PRIMARY KEY, WhenRun datetime NOT NULL)";
                _logger.Info("Executing SQL: " + cmd.CommandText);
                cmd.ExecuteNonQuery();
              }

            var scriptNames = new List<string>();
            using (var cmd = cnn.CreateCommand())
            {
              cmd.CommandType = CommandType.Text;
              cmd.CommandText = "select ScriptName from Scripts";
              using (var r = cmd.ExecuteReader())
              {
                while (r.Read())
                {
                  scriptNames.Add(r.GetString(0));
                }
              }
            }

            // One insert command is prepared before the loop and reused, and only its @p0 value
            // changes for each script.
            using (var cmd = cnn.CreateCommand())
            {
              cmd.CommandType = CommandType.Text;
              cmd.CommandText = "INSERT INTO Scripts (ScriptName, WhenRun) VALUES(@p0, DATETIME('now'))";
              var p0 = cmd.Parameters.Add("@p0", DbType.String, 256);
              foreach (var file in files)
              {
                try
                {
                  // The match is exact and case-sensitive against the stored names.
                  if (scriptNames.Contains(file.Name))
                  {
                    _logger.DebugFormat("Skipping file {0}", file);
                    continue;
                  }

                  var script = File.ReadAllText(file.FullName);
                  // Whitespace-only scripts are not recorded, so they are read and warned about
                  // again on every run.
                  if (!string.IsNullOrWhiteSpace(script))
                  {
                    Console.WriteLine("DB Upgrade Running script " + file);

                    var sw = Stopwatch.StartNew();
                    _logger.Info("Running script " + file);

                    // Running the script and recording its name share one transaction. A failing
                    // script therefore leaves neither its changes nor a Scripts row, and the next
                    // run retries it.
                    using (var transaction = cnn.BeginTransaction())
                    {
                      using (var cmd1 = cnn.CreateCommand())
                      {
                        cmd1.CommandType = CommandType.Text;
                        // The whole file is sent as one command text; System.Data.SQLite executes
                        // its statements in turn.
                        cmd1.CommandText = script;
                        cmd1.ExecuteNonQuery();
                      }

                      p0.Value = file.Name;
                      cmd.ExecuteNonQuery();

                      transaction.Commit();
                      _logger.Info("Script " + file + " complete");
                      sw.Stop();
                      Console.WriteLine("DB Upgrade Script " + file + " complete in " + sw.ElapsedMilliseconds + "ms");
                    }
                  }
                  else
                  {
                    _logger.Warn("Skipping script " + file + " script is empty!");
                  }
                }
                catch (Exception ex)
                {
                  _logger.Error("Error executing script " + file.Name + ". ", ex);
                  // Rethrowing ends the loop, so scripts after the failing one are not attempted;
                  // the outer catch then logs and rethrows again.
                  throw new Exception("Error executing script " + file.Name, ex);
                }
              }
            }
            Console.WriteLine("Optimizing DB");
            // Reached only after every pending script has succeeded. A failed optimize is logged
            // as a warning and does not fail the upgrade.
            OptimizeDb(cnn);
            Console.WriteLine("Optimization complete");
            Console.WriteLine("DB Upgrade complete");
            _logger.Info("DB upgrade complete");
          }
        }
        catch (Exception ex)
        {
          // Every failure above lands here, script errors included, and is rethrown unchanged
          // after logging.
          _logger.Error("Unable to connect to db to execute scripts. ", ex);
          Console.WriteLine("DB Upgrade failed: " + ex.Message);
          throw;
        }
      }
    }

    private void OptimizeDb(SQLiteConnection cnn)
    {
      try
      {
        _logger.Info("Optimizing DB");
        var sw = Stopwatch.StartNew();

        using (var cmd = cnn.CreateCommand())
        {
          cmd.CommandType = CommandType.Text;
          cmd.CommandText = "PRAGMA optimize";
          cmd.ExecuteNonQuery();
          sw.Stop();

          _logger.Info("Optimization complete");
        }
      }
      catch (Exception ex)
      {
        _logger.Warn("DB Optimization failed", ex);
      }
    }

    private void LogPragma(SQLiteConnection cnn)
    {
      var pragmas = new string[]
        {
          "application_id", "auto_vacuum", "automatic_index", "busy_timeout", "cache_size", "cache_spill", "case_sensitive_like",
          "cell_size_check", "checkpoint_fullfsync", "collation_list", "compile_options", "data_version", "encoding", "foreign_keys", "freelist_count",
          "fullfsync", "journal_mode", "journal_size_limit", "locking_mode", "max_page_count", "mmap_size", "page_count", "page_size", "read_uncommitted",
          "schema_version", "secure_delete", "soft_heap_limit", "synchronous", "temp_store", "threads", "user_version", "wal_autocheckpoint", "wal_checkpoint"
        };
      foreach (var pragma in pragmas)
      {
        var sql = "PRAGMA " + pragma;
        try
        {
          using (var cmd = cnn.CreateCommand())
          {
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = sql;
            var value = cmd.ExecuteScalar();
            _logger.Info(string.Format("{0} = {1}", sql, value));
          }
        }
        catch (Exception ex)
        {
          _logger.Info(sql + " = ERROR: " + ex.Message);
        }
      }
    }

    /// <summary>
    /// Writes timing-&lt;stamp&gt;.bak and web-&lt;stamp&gt;.bak, zips them with the image,
    /// signature, tvimage and chronelec.dat files into timing-&lt;stamp&gt;.zip, then deletes the
    /// .bak files. The stamp has minute resolution, so a second backup in the same minute gets
    /// the seconds and milliseconds added to its archive name.
    /// </summary>
    public void BackupDb(string backupPath)
    {
      //First backup the timing and web dbs
      var dbBackupFileNameNoExt = "timing-" + DateTime.Now.ToString("dd-MMM-yyyy-HH-mm");
      var dbBackup = Path.Combine(backupPath, dbBackupFileNameNoExt + ".bak");

      var dbWebBackupFileNameNoExt = "web-" + DateTime.Now.ToString("dd-MMM-yyyy-HH-mm");
      var dbWebBackup = Path.Combine(backupPath, dbWebBackupFileNameNoExt + ".bak");

      // Created before either .bak is written, because both files go straight into this folder.
      if (!Directory.Exists(backupPath))
      {
        Directory.CreateDirectory(backupPath);
      }

      // InternalCreateConnection returns an unopened connection; the static overload opens it and
      // the using disposes it.
      using (var currentDb = InternalCreateConnection())
      {
        BackupDb(backupPath, currentDb, dbBackup);
      }

      // The web database path comes from the shared folder helper, not from the constructor's file
      // name.
      using (var webDb = CreateWebDbConnection())
      {
        BackupDb(backupPath, webDb, dbWebBackup);
      }

      //Create archive with timing, web dbs plus image files
      var archiveFileName = Path.Combine(backupPath, dbBackupFileNameNoExt + ".zip");
      if (File.Exists(archiveFileName))
        archiveFileName = Path.Combine(backupPath, dbBackupFileNameNoExt + DateTime.Now.ToString("-ss-fff") + ".zip");
      using (var archive = ZipFile.Open(archiveFileName, ZipArchiveMode.Create))
      {
        // Both .bak files sit at the archive root under their own names, which is where RestoreDb
        // searches for the timing- and web- files after extraction.
        archive.CreateEntryFromFile(dbBackup, Path.GetFileName(dbBackup));
        archive.CreateEntryFromFile(dbWebBackup, Path.GetFileName(dbWebBackup));

        // Folder contents are stored under a prefix of the folder name, and RestoreDb reads them
        // back from a subfolder with that name.
        ArchiveFiles(archive, "images");
        ArchiveFiles(archive, "signatures");
        ArchiveFiles(archive, "tvimages");
        ArchiveFile(archive, "chronelec.dat");
      }

      //Delete temp backups
      File.Delete(dbBackup);
      File.Delete(dbWebBackup);
    }

    /// <summary>
    /// Expects an unopened source connection, since it opens it here; the caller's using disposes
    /// it. Page count -1 copies every page of the main database in one step with no progress
    /// callback, and opening the target creates its file if needed.
    /// </summary>
    private static void BackupDb(string backupPath, SQLiteConnection dbToBackup, string backupToFileName)
    {
      if (!Directory.Exists(backupPath))
      {
        Directory.CreateDirectory(backupPath);
      }

      using (var dbBackup = new SQLiteConnection($"Data Source={backupToFileName}; Version=3;"))
      {
        dbToBackup.Open();
        dbBackup.Open();
        dbToBackup.BackupDatabase(dbBackup, "main", "main", -1, null, 0);
      }
    }

    /// <summary>
    /// Adds every top-level file of the named app-data folder, but no subfolders; a missing folder
    /// adds nothing.
    /// </summary>
    private static void ArchiveFiles(ZipArchive archive, string directoryName)
    {
      var imageDir = PrivenexFolders.GetAppDataPath(directoryName);
      if (!Directory.Exists(imageDir))
        return;
      var files = Directory.GetFiles(imageDir);
      foreach (var file in files)
        archive.CreateEntryFromFile(file, directoryName + "\\" + Path.GetFileName(file));
    }

    private static void ArchiveFile(ZipArchive archive, string fileName)
    {
      var filePath = PrivenexFolders.GetAppDataPath(fileName);
      if (!File.Exists(filePath))
        return;
      // Stored at the archive root, where RestoreDb's root-level copy with a file pattern looks
      // for it.
      archive.CreateEntryFromFile(filePath, Path.GetFileName(filePath) ?? "");
    }

    /// <summary>
    /// Reading Entries forces the central directory to be parsed; the two caught types cover
    /// content that is not a readable zip. Other errors, such as a missing file, still propagate.
    /// </summary>
    private static bool IsZip(string file)
    {
      try
      {
        using (ZipArchive zip = ZipFile.OpenRead(file))
        {
          var entries = zip.Entries;
        }

        return true;
      }
      catch (InvalidOperationException)
      {
        return false;
      }
      catch (InvalidDataException)
      {
        return false;
      }
    }

    /// <summary>
    /// Copies files from tempDir/directoryName into the app-data folder of the same name,
    /// overwriting existing ones. An empty directoryName makes tempDir itself the source, and the
    /// pattern then narrows the copy to named files. A folder absent from the archive copies
    /// nothing.
    /// </summary>
    private static void RestoreFiles(string tempDir, string directoryName, string pattern = null)
    {
      var sourceDir = string.IsNullOrWhiteSpace(directoryName) ? tempDir : Path.Combine(tempDir, directoryName);
      var imageDir = PrivenexFolders.GetAppDataPath(directoryName);
      if (!Directory.Exists(sourceDir))
        return;
      if (!Directory.Exists(imageDir))
        Directory.CreateDirectory(imageDir);
      var files = string.IsNullOrWhiteSpace(pattern) ? Directory.GetFiles(sourceDir) : Directory.GetFiles(sourceDir, pattern);
      foreach (var file in files)
        File.Copy(file, Path.Combine(imageDir, Path.GetFileName(file)), true);
    }

    /// <summary>
    /// Steps run in this order: back up the current state, unpack or copy the source, take the
    /// write lock, fill the timing database and then the web database, release the lock, and delete
    /// the temporary files. If a database step throws, the cleanup actions do not run and the
    /// temporary files remain.
    /// </summary>
    public void RestoreDb(string backupDbPath, bool retainLocalSettings)
    {
      var timingBackup = backupDbPath;
      // For a zip, both values are replaced by the .bak files found, which may be null. For a
      // plain file, webBackup is cleared so only the timing database is restored.
      var webBackup = backupDbPath;
      var now = DateTime.Now;

      _logger.Info("Restoring DB from backup " + backupDbPath);

      // A full backup of the current databases and folders is written to the temp directory before
      // anything is overwritten.
      BackupDb(PrivenexFolders.GetTempDirectory());

      var cleanupActions = new List<Action>();

      //Unzip file restore db and images
      if (IsZip(backupDbPath))
      {
        //Extract from zip and restore database
        var tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        _logger.Info("Extracting zip contents to " + tempDir);

        // Extracts into a fresh GUID-named folder so it starts empty.
        ZipFile.ExtractToDirectory(backupDbPath, tempDir);

        // File and folder restores run before the lock is taken and before the database copy, so
        // they stay applied even if the database restore fails later.
        RestoreFiles(tempDir, "images", null);
        RestoreFiles(tempDir, "signatures", null);
        RestoreFiles(tempDir, "tvimages", null);
        RestoreFiles(tempDir, "", "chronelec.dat");


        var dbFiles = Directory.GetFiles(tempDir, "*.bak").ToList();
        // FirstOrDefault gives null when the archive has no timing- file; if several match, the
        // first one returned is used.
        timingBackup = dbFiles.Where(x => Path.GetFileName(x).StartsWith("timing-")).FirstOrDefault();
        webBackup = dbFiles.Where(x => Path.GetFileName(x).StartsWith("web-")).FirstOrDefault();

        cleanupActions.Add(() => Directory.Delete(tempDir, true));
      }
      else
      {
        //Create copy of this file so we can upgrade the DB if required
        var copyOfDbToRestore = PrivenexFolders.GetTempPath($"timing-restore-temp-{now:yyyy-MM-dd-HH-mm-ss}.db3");
        // Upgrading runs on this copy and never on the file the caller passed.
        File.Copy(backupDbPath, copyOfDbToRestore);
        timingBackup = copyOfDbToRestore;
        webBackup = null;
        cleanupActions.Add(() => File.Delete(copyOfDbToRestore));
      }

      //Get DB write lock
      if (!DbLock.TryGetLock(DbLockType.Write))
        throw new Exception($"Unable to get lock on database");

      try
      {
        //Timing DB
        using (var db = InternalCreateConnection())
        {
          db.Open();
          // Only the timing source is upgraded to the current schema before copying. The web
          // source is copied as it is, with retainLocalSettings forced off.
          CopyDb(timingBackup, retainLocalSettings, db, true);
        }

        //WEB DB
        if (!string.IsNullOrWhiteSpace(webBackup))
        {
          using (var webDatabase = CreateWebDbConnection())
          {
            webDatabase.Open();
            CopyDb(webBackup, false, webDatabase, false);
          }
        }

        _logger.Info("Restore complete");
      }
      catch (Exception ex)
      {
        _logger.Error("Backup failed.", ex);
        throw;
      }
      finally
      {
        DbLock.ReleaseLock(DbLockType.Write);
      }

      _logger.Info("Cleaning up");
      foreach (var cleanupAction in cleanupActions)
        cleanupAction();
    }

    private void CopyDb(string dbFilePath, bool retainLocalSettings, SQLiteConnection targetDbConnection, bool upgradeRequired)
    {
      // Pooling is turned off for the source, so closing it releases the file instead of returning
      // the connection to a pool.
      var cStr = new SQLiteConnectionStringBuilder(BuildConnectionString(dbFilePath, _utcDates)) { Pooling = false }.ToString();

      if (upgradeRequired)
      {
        //Run upgrade script to ensure DB is up to date
        UpgradeDb(cStr);
      }

      using (var backupConnection = new SQLiteConnection(cStr))
      {
        backupConnection.Open();

        //Disable foreign keys
        Execute(targetDbConnection, "PRAGMA foreign_keys = OFF;");
        // Foreign keys are switched off so tables can be emptied and refilled in name order
        // regardless of parent rows. The current synchronous level is saved and then turned off,
        // so the bulk inserts skip disk syncs.
        var initialSynchroMode = ExecuteScalar<long>(targetDbConnection, "PRAGMA synchronous;");
        Execute(targetDbConnection, "PRAGMA synchronous = OFF;");

        var synchroMode = ExecuteScalar<long>(targetDbConnection, "PRAGMA synchronous;");

        CopyTables(targetDbConnection, backupConnection, retainLocalSettings);

        //Enable fk
        Execute(targetDbConnection, "PRAGMA foreign_keys = ON;");
        // Writes the saved numeric level back, e.g. 1 (NORMAL) for a connection built from this
        // class's connection string.
        Execute(targetDbConnection, $"PRAGMA synchronous = {initialSynchroMode};");
      }
    }

    /// <summary>
    /// The table list comes from the target database, so tables that exist only in the backup are
    /// ignored. sqlite_stat*, sqlite_sequence and Scripts are left out, so autoincrement counters
    /// and applied-script records stay as the target has them.
    /// </summary>
    private void CopyTables(SQLiteConnection currentDbConnection, SQLiteConnection backupConnection, bool retainLocalSettings)
    {
      //get all the tables in the current db
      var tables = new List<string>();
      using (var cmd = currentDbConnection.CreateCommand())
      {
        cmd.CommandType = CommandType.Text;
        cmd.CommandText =
          "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_stat%' ORDER BY 1";
        using (var r = cmd.ExecuteReader())
        {
          while (r.Read())
          {
            var n = r.GetString(0);
            // These two names are compared ignoring case, while the retained-settings names below
            // are compared case-sensitively.
            if (!string.Equals(n, "sqlite_sequence", StringComparison.OrdinalIgnoreCase) && !string.Equals(n, "scripts", StringComparison.OrdinalIgnoreCase))
              tables.Add(r.GetString(0));
          }
        }

        //copy all table data
        foreach (var table in tables)
        {
          // With retainLocalSettings, these tables keep their current rows untouched.
          if (retainLocalSettings &&
              (table == "TimingSetting" || table == "TimingDisplayBase" || table == "Loop" || table == "Decoder" ||
               table == "Printer" || table == "TimingCurrentSession"))
            continue; //skip these as we don't want the restoration to break the local db


          double rows;
          using (var cmd1 = backupConnection.CreateCommand())
          {
            cmd1.CommandText = $"SELECT COUNT(*) FROM [{table}]";
            cmd1.CommandType = CommandType.Text;
            // COUNT(*) comes back as a 64-bit integer, hence the cast to long; the value only
            // feeds the log line.
            rows = Convert.ToDouble((long) cmd1.ExecuteScalar());
          }

          _logger.Info($"Copying data for table {table} ({rows} rows)      ");

          var sw = Stopwatch.StartNew();

          var insertcmd = string.Empty;
          var colparams = new List<IDataParameter>();

          try
          {
            // Column names come from a schema-only read of the target table, so both the insert
            // and the backup select use the target's columns in the target's order. Columns that
            // exist only in the backup are dropped.
            var currentColumn = currentDbConnection.CreateCommand();
            currentColumn.CommandText = $"SELECT * FROM {table} LIMIT 1";
            currentColumn.CommandType = CommandType.Text;
            List<Tuple<string, DbType>> columns;
            using (var rdr = currentColumn.ExecuteReader(CommandBehavior.SchemaOnly))
            {
              var tbl = rdr.GetSchemaTable();
              // Each row of the schema table describes one result column, and its first field
              // holds the column name.
              columns = Extensions.DataTableExtensions.AsEnumerable(tbl).Select(r => new Tuple<string, DbType>(r[0].ToString(), DbType.Object)).ToList();

              var quotedColumnNames = string.Join(",", columns.Select(x => $"\"{x.Item1}\""));
              // One ? per column, e.g. three columns give VALUES(?,?,?); values bind in the order
              // the parameters are added below.
              var paramNames = string.Join(",", Enumerable.Range(0, tbl.Rows.Count).Select(x => "?"));

              insertcmd = $"INSERT INTO \"{table}\" ({quotedColumnNames}) VALUES({paramNames})";
            }

            //bulk insert
            using (var selectallcmd = backupConnection.CreateCommand())
            {
              // Selects the same columns in the same order, so reader field i feeds parameter i.
              selectallcmd.CommandText = $"SELECT {string.Join(",", columns.Select(c => $"[{c.Item1}]"))} FROM [{table}]";
              selectallcmd.CommandType = CommandType.Text;
              using (var rdr = selectallcmd.ExecuteReader())
              {
                // The delete and the reinsert share one transaction per table, so a failure rolls
                // that table back to its old rows. Tables committed earlier keep their new rows.
                using (var tr = currentDbConnection.BeginTransaction())
                {
                  //delete all data from table
                  using (var cmd2 = currentDbConnection.CreateCommand())
                  {
                    cmd2.CommandType = CommandType.Text;
                    cmd2.CommandText = $"DELETE FROM \"{table}\"";
                    cmd2.ExecuteNonQuery();
                  }

                  using (var cmd1 = currentDbConnection.CreateCommand())
                  {
                    cmd1.CommandText = insertcmd;
                    cmd1.CommandType = CommandType.Text;
                    foreach (var column in columns)
                    {
                      var p = cmd1.CreateParameter();
                      p.ParameterName = column.Item1;
                      cmd1.Parameters.Add(p);
                      colparams.Add(p);
                    }
                    var count = 1;
                    while (rdr.Read())
                    {
                      // The array is sized to the target's column count, and any slot GetValues
                      // leaves unset stays null and is sent as DBNull.
                      var values = new object[columns.Count];
                      var fieldCount = rdr.GetValues(values);

                      for (var i = 0; i < values.Length; i++)
                      {
                        colparams[i].Value = values[i] ?? DBNull.Value;
                      }

                      cmd1.ExecuteNonQuery();
                      count++;
                    }
                  }

                  tr.Commit();
                }
              }
            }
          }
          catch (Exception ex)
          {
            // Attaches the insert text and the last bound row's values to the exception before
            // rethrowing, so the failing row can be found from Data.
            ex.Data["insertcmd"] = insertcmd + " [" + string.Join(",", colparams.Select(p => p.Value)) + "]";
            throw;
          }
        }
      }
    }

    private int Execute(SQLiteConnection connection, string command)
    {
      using (var cmd = connection.CreateCommand())
      {
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = command;
        return cmd.ExecuteNonQuery();
      }
    }

    private T ExecuteScalar<T>(SQLiteConnection connection, string command)
    {
      using (var cmd = connection.CreateCommand())
      {
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = command;
        return (T) cmd.ExecuteScalar();
      }
    }

    /// <summary>
    /// Returns an unopened connection; the caller opens and disposes it.
    /// </summary>
    public IDbConnection CreateConnection()
    {
      return InternalCreateConnection();
    }

    private SQLiteConnection InternalCreateConnection()
    {
      return new SQLiteConnection(ConnectionString);
    }

    /// <summary>
    /// The web database sits at its own path and uses a minimal connection string without WAL, pool
    /// limits, FailIfMissing or UTC dates.
    /// </summary>
    private SQLiteConnection CreateWebDbConnection()
    {
      var webFilePath = PrivenexFolders.GetDbPath("web.db", null);
      return new SQLiteConnection("Data Source=" + webFilePath + "; Version=3;");
    }
  }
}
