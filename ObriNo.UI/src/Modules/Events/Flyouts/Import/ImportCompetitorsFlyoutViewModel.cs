/*
 * Drives a CSV competitor import for one event. Show caches the event's distinct race classes and
 * the competitors already registered for each championship, then opens the flyout. Browse picks a
 * file, and LoadFile opens it and hands the reader to a column-mapping step. Once a mapping is
 * chosen, each CSV row is parsed into an ImportCompetitor, resolved to a class (possibly with a
 * sub-class suffix) and compared with the cached competitors. The resulting list goes to an import
 * step, and both steps close the flyout through callbacks. Show has to run before LoadFile,
 * because parsing reads the cached classes and competitors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using Microsoft.Win32;

namespace ObriNo.UI.Modules.Events.Flyouts.Import
{
    /// <summary>
    /// One parsed CSV row plus the outcome of matching it. Valid is false when no class resolved,
    /// and Matched and Existing say whether a registered competitor was found. Message holds "No
    /// class found", "NEW", or a comma-separated list of the fields that differ from the registered
    /// competitor.
    /// </summary>
    public class ImportCompetitor : NotifyObject
    {
        public string ExternalId { get; set; }
        public string Number { get; set; }
        public string ClassCode { get; set; }
        public int Tx { get; set; }
        public string Name { get; set; }
        public string Car { get; set; }

        /// <summary>
        /// The registered competitor this row matched; it stays null for new or invalid rows.
        /// </summary>
        public CompetitorInfo Existing { get; set; }

        /// <summary>
        /// Class fields are set only when a class resolved. SubClass is the suffix split off the
        /// class code, unless a non-blank mapped SubClass column replaces it.
        /// </summary>
        public int ClassId { get; set; }
        public string ClassName { get; set; }
        public string SubClass { get; set; }

        private bool _valid;
        public bool Valid
        {
            get
            {
                return _valid;
            }
            set
            {
                Set(ref _valid, value);
            }
        }

        private string _message;
        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                Set(ref _message, value);
            }
        }

        private bool _matched;
        public bool Matched
        {
            get
            {
                return _matched;
            }
            set
            {
                Set(ref _matched, value);
            }
        }

        private bool _hasChanges;
        public bool HasChanges
        {
            get
            {
                return _hasChanges;
            }
            set
            {
                Set(ref _hasChanges, value);
            }
        }
    }

    public class ImportCompetitorsFlyoutViewModel : FlyoutBaseViewModel, IImportCompetitorsFlyoutViewModel
    {
        /// <summary>
        /// Event the cached data belongs to, set by Show and passed to the competitor lookups and
        /// the import step.
        /// </summary>
        private int _eventId;

        /// <summary>
        /// Distinct race classes across the event's championships, searched by FindClass.
        /// </summary>
        private readonly List<RaceClassInfo> _classes = new List<RaceClassInfo>();
        /// <summary>
        /// Registered competitors keyed by race class id and filled by LoadCompetitors. A class
        /// whose fetch failed has no entry, so its rows never match and are reported as NEW.
        /// </summary>
        private readonly Dictionary<int, CompetitorInfo[]> _competitors = new Dictionary<int, CompetitorInfo[]>();

        private readonly ITimingServiceClient _timingServiceClient;

        public ImportCompetitorsFlyoutViewModel(ITimingServiceClient timingServiceClient) : base("ImportCompetitors", "Import Competitors")
        {
            _timingServiceClient = timingServiceClient;
        }

        private string _message;
        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                Set(ref _message, value);
            }
        }

        /// <summary>
        /// Resets the file name, message and step first so nothing from an earlier import survives
        /// reopening. Several championships can share a race class, so classes are grouped by id
        /// and the first instance is kept.
        /// </summary>
        public async Task Show(int eventId, List<EventChampionshipInfo> championships)
        {
            _eventId = eventId;
            FileName = "";
            Message = "";
            Step = null;

            _classes.Clear();

            _classes.AddRange(
                championships.Select(c => c.RaceClass)
                .GroupBy(c => c.RaceClassId)
                .Select(c => c.First())
             );

            // Awaited before opening so rows can be matched as soon as a file is loaded.
            await LoadCompetitors(championships);

            IsOpen = true;
        }

        private string _fileName;
        public string FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                Set(ref _fileName, value);
                // CanLoadFile is derived from FileName, so its change notification is raised here
                // as well.
                NotifyOfPropertyChange("CanLoadFile");
            }
        }

        /// <summary>
        /// Fetches competitors one championship at a time. An unsuccessful response or an exception
        /// skips that championship without any message. When two championships share a race class,
        /// the later list overwrites the earlier entry.
        /// </summary>
        private async Task LoadCompetitors(List<EventChampionshipInfo> championships)
        {
            _competitors.Clear();
            foreach (var c in championships)
            {
                try
                {
                    var comps = await _timingServiceClient.GetEventCompetitors(_eventId, c.ChampionshipId);
                    if (comps.Success)
                    {
                        _competitors[c.RaceClass.RaceClassId] = comps.Competitors;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Seeds the dialog with the current FileName and changes it only when the dialog returns
        /// true.
        /// </summary>
        public void Browse()
        {
            var dlg = new OpenFileDialog
            {
                CheckFileExists = true,
                Filter = "CSV|*.csv",
                Multiselect = false,
                FileName = FileName
            };
            if (dlg.ShowDialog() == true)
            {
                FileName = dlg.FileName;
            }
        }

        public bool CanLoadFile
        {
            get
            {
                return !string.IsNullOrWhiteSpace(FileName);
            }
        }

        private NotifyObject _step;
        public NotifyObject Step
        {
            get
            {
                return _step;
            }
            set
            {
                Set(ref _step, value);
            }
        }

        /// <summary>
        /// Opens the file on a worker thread and makes the mapping step the current Step, passing
        /// it the reader and the target column names it can map to. The stream stays open until one
        /// of the two callbacks runs. The first callback parses the rest of the stream with the
        /// chosen mapping, closes it, and switches to the import step. The other callback closes
        /// the stream and the flyout.
        /// </summary>
        public async Task LoadFile()
        {
            await Task.Run(() =>
            {
                var fi = new FileInfo(FileName);
                var fs = fi.OpenRead();
                var tr = new StreamReader(fs);

                Step = new ImportCompetitorsMappingViewModel(
                    tr,
                    new[] { "Id", "No", "Class", "SubClass", "Tx", "FirstName", "LastName", "2nd Driver Name", "Vehicle" },
                    map => {
                        List<ImportCompetitor> comps = null;

                        // The reader is disposed even when parsing throws; the exception still
                        // propagates, and no import step is created.
                        try
                        {
                            comps = ImportCompetitors(tr, map);
                        }
                        finally
                        {
                            tr.Dispose();
                            fs.Dispose();
                        }

                        if (comps != null)
                        {
                            Step = new ImportCompetitorsImportViewModel(
                                _timingServiceClient,
                                _eventId,
                                comps,
                                () => {
                                    tr.Dispose();
                                    fs.Dispose();
                                    IsOpen = false;
                                }
                            );
                        }
                    },
                    () => {
                        tr.Dispose();
                        fs.Dispose();
                        IsOpen = false;
                    }
                );
            });
        }

        /// <summary>
        /// Reads the remaining lines and splits each on every comma; quoted fields get no special
        /// handling. The map pairs a target column name with a field index, and when a name appears
        /// more than once the first index wins.
        /// </summary>
        private List<ImportCompetitor> ImportCompetitors(StreamReader tr, IReadOnlyCollection<(string, int)> map)
        {
            string line;
            var lookup = map.ToLookup(x => x.Item1, x => x.Item2)
                .ToDictionary(x => x.Key, x => x.First());
            // This is the highest mapped index, or -1 for an empty map, and it is used to pad
            // short rows. For example, with Vehicle mapped to index 8, a six-field row gets three
            // empty strings appended so every mapped index stays in range.
            var maxIndex = lookup.Values.DefaultIfEmpty(-1).Max();

            var competitors = new List<ImportCompetitor>();
            while ((line = tr.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                var competitor = new ImportCompetitor();
                var fields = line.Split(',');
                if (fields.Length <= maxIndex)
                {
                    fields = fields.Concat(Enumerable.Repeat("", maxIndex + 1 - fields.Length)).ToArray();
                }

                if (lookup.TryGetValue("Id", out var id))
                {
                    competitor.ExternalId = fields[id].Trim();
                }

                if (lookup.TryGetValue("No", out var no))
                {
                    competitor.Number = fields[no].Trim();
                }

                if (lookup.TryGetValue("Class", out var cls))
                {
                    competitor.ClassCode = fields[cls].Trim();
                }

                if (lookup.TryGetValue("Tx", out var tx))
                {
                    // An empty or non-numeric transponder field becomes 0.
                    competitor.Tx = int.TryParse(fields[tx], out var txNo) ? txNo : 0;
                }

                if (lookup.TryGetValue("FirstName", out var firstName))
                {
                    competitor.Name = fields[firstName].Trim();
                }

                // The name is built in stages: first name, then last name after a space, then a
                // non-blank second driver after " / ". For example, John, Smith and Ann Lee give
                // "John Smith / Ann Lee". The outer whitespace is trimmed at each stage.
                if (lookup.TryGetValue("LastName", out var lastName))
                {
                    competitor.Name = (competitor.Name + " " + fields[lastName]).Trim();
                }

                if (lookup.TryGetValue("2nd Driver Name", out var driver) && !string.IsNullOrWhiteSpace(fields[driver]))
                {
                    competitor.Name = (competitor.Name + " / " + fields[driver]).Trim();
                }

                if (lookup.TryGetValue("Vehicle", out var vehicle))
                {
                    competitor.Car = fields[vehicle];
                }

                (var raceClass, var subClass) = FindClass(competitor.ClassCode);
                if (raceClass == null)
                {
                    competitor.Valid = false;
                    competitor.Message = "No class found";
                }
                else
                {
                    competitor.Valid = true;
                    competitor.ClassId = raceClass.RaceClassId;
                    competitor.ClassName = raceClass.Name;
                    competitor.SubClass = subClass;

                    // A non-blank SubClass column takes precedence over the suffix FindClass split
                    // off.
                    if (lookup.TryGetValue("SubClass", out var cli) && !string.IsNullOrWhiteSpace(fields[cli]))
                    {
                        competitor.SubClass = fields[cli].Trim();
                    }

                    // Matching is limited to competitors cached for the resolved class.
                    var existing = FindCompetitor(competitor.ExternalId, raceClass, competitor.Number, competitor.Name);
                    if (existing != null)
                    {
                        competitor.Matched = true;
                        competitor.Existing = existing;
                        var changes = new List<string>();
                        if (existing.Name != competitor.Name)
                        {
                            competitor.HasChanges = true;
                            changes.Add("Name");
                        }

                        if (existing.Number != competitor.Number)
                        {
                            competitor.HasChanges = true;
                            changes.Add("No");
                        }

                        // Tx counts as unchanged if it equals either the hire or the personal
                        // transponder of the registered competitor.
                        if (existing.HireTransponder != competitor.Tx && existing.PersonalTransponder != competitor.Tx)
                        {
                            competitor.HasChanges = true;
                            changes.Add("Tx");
                        }

                        // Yields an empty message for an unchanged match, or for example "Name,Tx"
                        // when both differ.
                        competitor.Message = string.Join(",", changes);
                    }
                    else
                    {
                        competitor.Matched = false;
                        competitor.Message = "NEW";
                    }
                }

                competitors.Add(competitor);
            }

            return competitors;
        }

        /// <summary>
        /// Tries an exact code match first. Otherwise it splits the code at each position from the
        /// end, shortest suffix first, and accepts a class whose code equals the prefix and which
        /// lists the suffix as a sub-class. Example: "F2B", with class F2 having sub-class B, tries
        /// prefix "F2" and suffix "B" on the first pass and returns (F2, "B").
        /// </summary>
        private (RaceClassInfo, string) FindClass(string classCode)
        {
            var cls = _classes.FirstOrDefault(x => x.Code == classCode);
            if (cls != null)
            {
                return (cls, "");
            }

            for (var i = classCode.Length - 1; i >= 0; i--)
            {
                var clsCode = classCode.Substring(0, i);
                var subClass = classCode.Substring(i);
                cls = _classes.FirstOrDefault(x => x.Code == clsCode);
                if (cls != null && cls.SubClasses.Any(sc => sc.Code == subClass))
                {
                    return (cls, subClass);
                }
            }

            return (null, "");
        }

        /// <summary>
        /// A non-blank external id match is preferred; otherwise it falls back to a
        /// case-insensitive comparison of trimmed names. Returns null when the class has no cached
        /// list or nothing matches.
        /// </summary>
        private CompetitorInfo FindCompetitor(string externalId, RaceClassInfo cls, string number, string name)
        {
            if (_competitors.TryGetValue(cls.RaceClassId, out var competitors))
            {
                var exCompetitor = competitors.FirstOrDefault(x => !string.IsNullOrWhiteSpace(externalId) && x.ExternalId == externalId && x.RaceClassId == cls.RaceClassId);
                if (exCompetitor != null)
                {
                    return exCompetitor;
                }

                var existing = competitors.FirstOrDefault(x => x.RaceClassId == cls.RaceClassId && x.Name.Trim().ToLower() == name.Trim().ToLower());
                if (existing != null)
                {
                    return existing;
                }
            }

            return null;
        }
    }
}
