/*
 * Writes stored transponders to Transponders.csv in the documents path, one "Id,LongNumber" line
 * each, and returns the file's full name. Only ids up to the highest id that has a positive long
 * number are written, so entries above it are left out.
 */
using ObriNoService.Contracts.Command;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using System.IO;
using System.Linq;
using ObriNo.Core.Infrastructure;

namespace ObriNoService.Command
{
    public class ExportTransponders : CommandBase<ExportTranspondersArgs, ExportTranspondersArgs.Response, ExportTranspondersImpl>
    {
        public override string Name => ExportTranspondersArgs.Command;
    }

    public class ExportTranspondersImpl: CommandImplBase<ExportTranspondersArgs, ExportTranspondersArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public ExportTranspondersImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override ExportTranspondersArgs.Response Execute(ExportTranspondersArgs args)
        {
            var transponders = _nhSession.QueryOver<Transponder>().List();
            // Example: ids 1 to 5 with positive long numbers only on 1 and 3 give max 3, so ids 1,
            // 2 and 3 are written. If no transponder has a positive long number, the result is 0
            // and only ids at or below 0 are written.
            var max = transponders.Where(t => t.LongNumber > 0).OrderByDescending(t => t.Id).Select(t => t.Id).FirstOrDefault();

            var fileName = PrivenexFolders.GetMyDocumentsPath("Transponders.csv");
            // A new installation has no ObriNo folder in the documents yet.
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));

            if(File.Exists(fileName))
                File.Delete(fileName);

            // Entries at or below max are written even when their own long number is zero or
            // negative. They appear in the order the query returned them.
            File.WriteAllLines(fileName, transponders.Where(t => t.Id <= max).Select(t => $"{t.Id},{t.LongNumber}"));

            return Success(new ExportTranspondersArgs.Response
            {
                FullFileName = fileName
            });
        }

        /// <summary>
        /// The injected read-only session is disposed together with the command.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
