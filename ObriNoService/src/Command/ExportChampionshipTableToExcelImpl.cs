/*
 * Writes one championship's table to an .xls file under the user's Personal folder and returns the
 * folder path. The table is read inside a transaction that is rolled back after the export. The
 * target directory is created when missing. CleanString strips invalid path and file-name
 * characters and turns slashes into hyphens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNoService.Contracts.Command;
using NHibernate.Linq;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Exports.Excel.ChampTable;
using ISession = NHibernate.ISession;

namespace ObriNoService.Command
{
    public class ExportChampionshipTableToExcelImpl : CommandImplBase<ExportChampionshipTableToExcelArgs, ExportChampionshipTableToExcelArgs.Response>
    {
        private readonly ISession _nhSession;

        public ExportChampionshipTableToExcelImpl(ISession nhSession)
        {
            _nhSession = nhSession;
        }

        public override ExportChampionshipTableToExcelArgs.Response Execute(ExportChampionshipTableToExcelArgs args)
        {
            using (var tx = _nhSession.BeginTransactionEx())
            {
                // Only the first table found for the championship is used; finding none throws.
                var championshipTable = _nhSession.QueryOver<ChampionshipTable>().Where(c => c.Championship.Id == args.ChampionshipId).List().FirstOrDefault();

                if (championshipTable == null)
                {
                    throw new Exception($"No championship table found for championship {args.ChampionshipId}");
                }

                // Descending date order followed by LastOrDefault picks the event with the
                // earliest date, and that event's year names the folder. With events in two
                // different years, the earlier year is used.
                var lastEvent = championshipTable.Scores.SelectMany(x => x.Scores).Where(x => x.Event != null).Select(s => s.Event).Distinct().OrderByDescending(x => x.Date).LastOrDefault();
                
                // With no scored events, the literal "Championship tables" takes the place of a
                // year folder.
                var evtYear = lastEvent == null ? "Championship tables" : lastEvent.Date.ToString("yyyy");

                var docPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                // GetInvalidPathChars holds no directory separators, so cleaning keeps the folder
                // structure intact.
                var path = CleanPathString(System.IO.Path.Combine(docPath, "Northgate Racing", evtYear, "Championship tables"));
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }


                var export = new ChampTableToExcel(new[] {championshipTable});

	            // The file name is the race class name plus " Table.xls" with invalid file-name
	            // characters handled, so a class "A/B" gives "A-B Table.xls".
	            export.ExportTo(System.IO.Path.Combine(path, CleanString($"{championshipTable.Championship.RaceClass.Name} Table.xls", System.IO.Path.GetInvalidFileNameChars())), args.CompressedView);

                // The export only reads data, so the transaction is rolled back. The response
                // carries the folder, not the file path.
                tx.Rollback();
                
                return Success(new ExportChampionshipTableToExcelArgs.Response()
                {
                    FilePath = path
                });
            }
        }

        public override void Dispose()
        {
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
                // Each invalid character is removed, except slash and backslash, which become
                // hyphens.
                invalidChars = invalidChars.Replace(invalidChar.ToString(), (invalidChar == '/' || invalidChar == '\\' ? "-" : ""));
            }
            return invalidChars.ToString();
        }
    }
}
