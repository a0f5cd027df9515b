/*
 * Exports chosen results of one event as FIA IKR CSV files plus PDF reports into a per-event
 * folder, then returns that folder's path. Execute checks that the event exists and creates the
 * folder. For each selection it writes the CSV, then prints a session or merge PDF into the same
 * folder. The read-only session is shared by every step and is disposed along with the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Linq;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNo.Reports;
using ObriNo.Reports.MergeResult;
using ObriNo.Reports.Result;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.ResultsIntegration;
using RaceManagement.Exports;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Export;

namespace ObriNoService.Command
{
    public class ExportFiaIkrResultsImpl : CommandImplBase<ExportFiaIkrResultsArgs, ExportFiaIkrResultsArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;
        private readonly IPrintProcessor _printProcessor;
        private readonly ILogger _logger;

        public ExportFiaIkrResultsImpl(IReadOnlySession nhSession, IPrintProcessor printProcessor, ILogger logger)
        {
            _nhSession = nhSession;
            _printProcessor = printProcessor;
            _logger = logger;
        }

        public override ExportFiaIkrResultsArgs.Response Execute(ExportFiaIkrResultsArgs args)
        {
            var evt = _nhSession.Get<Event>(args.EventId);
            if (evt == null)
            {
                throw new Exception($"Event {args.EventId} not found");
            }

            var basePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // The folder is Personal/Contoso Chrono/FIA Exports/<event year>/<event name>, and
            // characters from GetInvalidPathChars are stripped from the whole combined path.
            var exportFolder = CleanPathString(System.IO.Path.Combine(basePath, "Contoso Chrono", "FIA Exports", evt.Date.ToString("yyyy"), evt.Name));

            // CreateDirectory also creates any missing parent folders, so the first export of a
            // year builds the full chain.
            if (!System.IO.Directory.Exists(exportFolder))
                System.IO.Directory.CreateDirectory(exportFolder);

            foreach (FiaIkrResultSelection resultSelection in args.ResultsToExport)
            {
                // Only Individual selections count as sessions; every other list type is exported
                // as a merge.
                ResultType type = resultSelection.Type == SessionListTypeInfo.Individual ? ResultType.Session : ResultType.Merge;
                // Cleaning with filename rules turns slashes into hyphens, so a selection named
                // "Heat 1/2" becomes "FIA IKR Result - Heat 1-2.csv" rather than a subfolder.
                var filename = CleanFilenameString("FIA IKR Result - " + resultSelection.Name + ".csv");

                new FiaIkrCsvExport(_nhSession, exportFolder, filename, type, resultSelection.Id).Export();

                // The PDF is written after the CSV, so a CSV can exist for a selection whose PDF
                // step then throws.
                if (type == ResultType.Merge)
                    PrintMergeResult(exportFolder, resultSelection.Id, args.EventId);
                else if (type == ResultType.Session)
                    PrintSessionResult(exportFolder, resultSelection.Id);
            }

            return Success(new ExportFiaIkrResultsArgs.Response { FilesPath = exportFolder });
        }

        private void PrintSessionResult(string path, int sessionId)
        {
            // Loads the single requested session together with its results through the extension
            // query.
            var session = _nhSession.LoadSessionsWithResults(new[] { sessionId }).FirstOrDefault();

            var notifications = _nhSession.Query<SpecificDriverNotification>()
                .Where(n => n.Session.Id == sessionId)
                .ToList()
                .AsEnumerable();

            // A session with no confirmed results falls back to a temporary result computed with
            // an empty set of confirmed results as input.
            var results = !session.ConfirmedResults.Any()
                ? session.GetTemporaryResult(false, Enumerable.Empty<ConfirmedResult>())
                : session.ConfirmedResults;

            // The report gets a one-entry map pairing the session with its results and its driver
            // notifications.
            var report = new ResultReport(_printProcessor, new Dictionary<Session, Tuple<IEnumerable<ConfirmedResult>, IEnumerable<SpecificDriverNotification>>>
            {
                { session, Tuple.Create(results, notifications) }
            }, false, false, null, _logger);

            // PrepareDocument runs before ExportToPdf, which writes the PDF into the export
            // folder.
            report.PrepareDocument();
            report.ExportToPdf(false, path);
        }

        private void PrintMergeResult(string path, int mergeId, int eventId)
        {
            var merge = _nhSession.Get<Merge>(mergeId);
            if (merge == null)
            {
                throw new Exception($"Merge {mergeId} not found");
            }

            var evt = _nhSession.Get<Event>(eventId);

            // A merge export requires a default printer to be configured; the query takes at most
            // one row, and the method throws when none exists.
            var defaultPrinter = _nhSession.QueryOver<Printer>()
                                .Where(p => p.IsDefault)
                                .Take(1)
                                .SingleOrDefault();
            if (defaultPrinter == null) { throw new Exception("No default printer"); };

            var report = new MergeResultReport(_printProcessor, evt, new[] { Tuple.Create(merge, false, 0) });

            report.PrepareDocument();
            report.ExportToPdf(false, path);
        }

        /// <summary>
        /// The injected session is disposed here before the base cleanup runs.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }

        private string CleanPathString(string path)
        {
            return CleanString(path, System.IO.Path.GetInvalidPathChars());
        }

        protected string CleanFilenameString(string path)
        {
            return CleanString(path, System.IO.Path.GetInvalidFileNameChars());
        }

        /// <summary>
        /// Removes each invalid character, except that '/' and '\\' become '-'; for example, "A/B?"
        /// with filename rules gives "A-B".
        /// </summary>
        private string CleanString(string path, IEnumerable<char> invalidCharacters)
        {
            var sb = new System.Text.StringBuilder(path);

            foreach (var c in invalidCharacters)
            {
                string replacement = c == '/' || c == '\\'
                    ? "-"
                    : "";
                sb.Replace(new string(new[] { c }), replacement);
            }

            return sb.ToString();
        }
    }
}
