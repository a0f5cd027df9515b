/*
 * Writes a tab-separated file of first name, last name, IOC country code and licence for one
 * result. The result is a session or a merge, chosen by type and id. Each source is turned into
 * ExportCompetitor rows ordered by position, and each row's name is split into first and last
 * parts. CreateFile then maps each nationality through the Country table before writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;

namespace RaceManagement.Exports
{
    public class FiaIkrCsvExport : ExportBase
    {        
        private readonly ResultType _type;
        private readonly int _resultId;

        /// <summary>
        /// Unlike the other exports, the caller supplies the file name, and the resultId is read as
        /// a session id or a merge id depending on type.
        /// </summary>
        public FiaIkrCsvExport(IReadOnlySession nhSession, string filePath, string fileName, ResultType type, int resultId) : base(nhSession, filePath)
        {
            _type = type;
            _resultId = resultId;
            FileName = fileName;
        }

        protected override void ExportToStream(StreamWriter sw, IReadOnlySession nhSession)
        {
            List<ExportCompetitor> exports;
            // Only Session and Merge are handled; any other ResultType throws before the file gets
            // any content, although Export has already created the file.
            if (_type == ResultType.Session) exports = CreateResultFromSession(nhSession, _resultId);
            else if (_type == ResultType.Merge) exports = CreateResultFromMerge(nhSession, _resultId);
            else throw new Exception($"Unknown result type {_type}");

            CreateFile(sw, exports, nhSession);
        }

        private List<ExportCompetitor> CreateResultFromSession(IReadOnlySession nhSession, int sessionId)
        {
            // If no session is found, an empty list is returned and an empty file is written.
            var session = nhSession.LoadSessionWithPassings(sessionId);
            if (session == null) return new List<ExportCompetitor>();

            // A session whose result is not yet confirmed is recalculated first, so
            // ConfirmedResults reflects the current passings.
            if (session.Status != RaceStatus.ResultConfirmed)
            {
                session.RecalculateResult(false);
            }

            // Leaves out hidden, excluded and meeting-excluded results, and results with no race
            // competitor; country and licence may still be null.
            return session.ConfirmedResults.Where(r => r != null && r.RaceCompetitor != null && r.ShouldShow && !r.IsExcluded && !r.IsExcludedFromMeeting)
                .OrderBy(cr => cr.Position)
                .Select(cr => new ExportCompetitor(cr.Position, cr.RaceCompetitor?.EventCompetitor?.Competitor?.CountryCode, cr.Name, cr.RaceCompetitor?.EventCompetitor?.Competitor?.LicenseNumber))
                .ToList();
        }

        private List<ExportCompetitor> CreateResultFromMerge(IReadOnlySession nhSession, int mergeId)
        {
            var merge = nhSession.Get<Core.Model.Merge>(mergeId);
            if (merge == null) return new List<ExportCompetitor>();

            // An incomplete merge is recalculated before its Results are read.
            if (merge.Status != ObriNo.Core.Enums.MergeStatus.Complete)
            {
                merge.RecalculateResult();
            }

            // Keeps rows that have an event competitor not flagged as excluded from the meeting; a
            // null flag counts as not excluded.
            return merge.Results.Where(r => r != null &&  r.EventCompetitor != null && r.EventCompetitor?.ExcludedFromMeeting != true)
                .OrderBy(cr => cr.Position)
                .Select(cr => new ExportCompetitor(cr.Position, cr.EventCompetitor?.Competitor?.CountryCode, cr.CompetitorName, cr.EventCompetitor?.Competitor?.LicenseNumber))
                .ToList();
        }

        private void CreateFile(StreamWriter sw, List<ExportCompetitor> results, IReadOnlySession nhSession)
        {
            // Maps two-letter country codes to IOC codes; duplicate Privenex2 values make
            // ToDictionary throw.
            var iso2ToIoc = nhSession.Query<Country>().ToList().ToDictionary(c => c.Privenex2, c => c.IocCountryCode);

            foreach (var result in results)
            {
                // Falls back to the raw nationality when it is null or has no entry in the map.
                string ioc = result.Nationality != null && iso2ToIoc.TryGetValue(result.Nationality, out var code) ? code : result.Nationality;

                var rowData = new List<string>() { result.FirstName, result.LastName, ioc, result.Licence };
                WriteRow(sw, rowData, "\t");
            }
        }

        /// <summary>
        /// Assigned once in the constructor from the caller's value.
        /// </summary>
        protected override string FileName { get; }

        private class ExportCompetitor
        {
            public ExportCompetitor(int position, string nationality, string name, string licence)
            {
                Position = position;
                Nationality = nationality;
                Licence = licence;
                FullName = name;
                (FirstName, LastName) = SeparateName(name);
            }

            /// <summary>
            /// Splits on single spaces, so the first word is the first name and the rest is the
            /// last name. "Ann" gives ("", "Ann"), and "Ann Lee Ray" gives ("Ann", "Lee Ray").
            /// </summary>
            private (string FirstName, string LastName) SeparateName(string name)
            {
                string[] data = name.Split(' ');
                if (data.Length < 2) return (string.Empty, name);
                if (data.Length == 2) return (data[0], data[1]);
                return (data[0], string.Join(" ", data.Skip(1)));
            }

            public int Position { get; }
            public string Nationality { get; }
            public string Licence { get; }
            public string FullName { get; }
            public string FirstName { get; }
            public string LastName { get; }
        }
    }
}
