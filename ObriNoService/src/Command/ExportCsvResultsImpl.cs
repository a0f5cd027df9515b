/*
 * Exports an event's results and web lap times into a per-year Exports folder under the user's
 * Personal folder and returns that folder. It reads through a read-only session and throws when
 * the event is missing. It creates the folder when absent, then runs ResultsExport before
 * WebLaptimesExport against the same session and path.
 */
using System;
using System.Collections.Generic;
using ObriNoService.Contracts.Command;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Exports;

namespace ObriNoService.Command
{
    public class ExportCsvResultsImpl : CommandImplBase<ExportCsvResultsArgs, ExportCsvResultsArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public ExportCsvResultsImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override ExportCsvResultsArgs.Response Execute(ExportCsvResultsArgs args)
        {
            var evt = _nhSession.Get<Event>(args.EventId);
            if(evt == null){ throw new Exception($"Event {args.EventId} not found");}

            var docPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // The year of the event's date picks the subfolder. Cleaning keeps separators, since
            // GetInvalidPathChars contains none.
            var path = CleanPathString(System.IO.Path.Combine(docPath, "Northgate Racing", evt.Date.ToString("yyyy"), "Exports"));
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }

            new ResultsExport(_nhSession, path, evt).Export();
            new WebLaptimesExport(_nhSession, path, evt).Export();

            return Success(new ExportCsvResultsArgs.Response()
            {
                FilePath = path
            });
        }

        public override void Dispose()
        {
            // The read-only session is owned by this command and disposed before the base class.
            _nhSession.Dispose();
            base.Dispose();
        }

        private string CleanPathString(string path)
        {
            return CleanString(path, System.IO.Path.GetInvalidPathChars());
        }

        private string CleanString(string path, IEnumerable<char> invalidCharacters)
        {
            var invalidChars = new System.Text.StringBuilder(path);
            foreach (var invalidChar in invalidCharacters)
            {
                // Slash and backslash become hyphens; every other invalid character is deleted.
                invalidChars = invalidChars.Replace(invalidChar.ToString(), (invalidChar == '/' || invalidChar == '\\' ? "-" : ""));
            }
            return invalidChars.ToString();
        }
    }
}
