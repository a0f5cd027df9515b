/*
 * Imports pairs of short and long transponder numbers from a CSV file the user picks. Browse fills
 * the file name. LoadFile parses every line on a worker task, shows all rows and marks those that
 * fail parsing or clash over a long number. SaveChanges sends only the rows still marked Ok, in
 * one batch, to the timing service. The existing transponder list passed in is only read during
 * LoadFile, to find clashes with long numbers already held by ids the file does not mention.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using ObriNo.UI.Infrastructure;
using Caliburn.Micro;
using Microsoft.Win32;

namespace ObriNo.UI.Modules.Settings.Transponders
{
    /// <summary>
    /// Imports a list of transponder short numbers and their long numbers from a file
    /// </summary>
    public class TransponderImportViewModel : ScreenEx
    {
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// Read at LoadFile time to find long numbers already in use, so the clash check reflects
        /// the caller's list as it stands when the file is loaded.
        /// </summary>
        private readonly IObservableCollection<TransponderViewModel> _existingTransponders;
        private string _importFileName;
        private bool _saving;
        private string _message;
        private string _warning;

        public TransponderImportViewModel(ITimingServiceClient timingServiceClient, IObservableCollection<TransponderViewModel> existingTransponders)
        {
            _timingServiceClient = timingServiceClient;
            _existingTransponders = existingTransponders;
            Transponders = new BindableCollection<ImportTransponder>();
            Saving = false;
        }

        public IObservableCollection<ImportTransponder> Transponders { get; }

        public string ImportFileName
        {
            get => _importFileName;
            set
            {
                Set(ref _importFileName, value);
                NotifyOfPropertyChange(nameof(CanLoadFile));
            }
        }

        public bool CanLoadFile => !string.IsNullOrWhiteSpace(ImportFileName);

        public bool Saving
        {
            get => _saving;
            set
            {
                Set(ref _saving, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
            }
        }

        public string Message
        {
            get => _message;
            set => Set(ref _message, value);
        }

        public string Warning
        {
            get => _warning;
            set => Set(ref _warning, value);
        }

        /// <summary>
        /// Recomputed on every read; LoadFile and the Saving setter raise its notification, because
        /// Ok flags can change without the collection itself changing.
        /// </summary>
        public bool CanSaveChanges => !Saving && Transponders.Any(t => t.Ok);

        /// <summary>
        /// A transponder line from the file
        /// </summary>
        public class ImportTransponder
        {
            /// <summary>
            /// The original line from the file
            /// </summary>
            public string Line { get; set; }

            /// <summary>
            /// The short number of the transponder - must be positive integer.
            /// </summary>
            public int TransponderId { get; set; }

            /// <summary>
            /// The long number of the transponder (might be the same as its short number)
            /// </summary>
            public int LongNumber { get; set; }

            /// <summary>
            /// If <see cref="Ok"/> is false this message will explain why.
            /// </summary>
            public string Message { get; set; }

            /// <summary>
            /// True if this line has no errors
            /// </summary>
            public bool Ok { get; set; }
        }

        /// <summary>
        /// Prompts the user for the file containing transponder data
        /// </summary>
        public void Browse()
        {
            var openFileDialog = new OpenFileDialog()
            {
                CheckFileExists = true,
                Filter = "CSV|*.csv",
                Multiselect = false,
                FileName = ImportFileName,
            };

            // ShowDialog returns a nullable bool, so comparing with true treats both cancel and
            // null as no choice and keeps the current name.
            if (openFileDialog.ShowDialog() == true)
            {
                ImportFileName = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Loads the file and displays the contents on the screen
        /// for preview.
        /// </summary>
        /// <returns></returns>
        public async Task LoadFile()
        {
            Warning = "";
            // Reading and parsing run on the thread pool; the rows are copied into the bound
            // Transponders collection only after the await returns.
            var transponders = await Task.Run(() =>
            {
                var loaded = new List<ImportTransponder>();
                var fi = new FileInfo(ImportFileName);
                using (var fs = fi.OpenRead())
                using (var sr = new StreamReader(fs))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        var transponder = new ImportTransponder
                        {
                            Line = line,
                            Ok = true
                        };
                        // Columns beyond the second are ignored. Examples: "5,1234" is Ok;
                        // "1234,5" fails the short-number check; "7," is Ok with long number 0;
                        // "abc,5" and "5" fail.
                        var parts = line.Split(',');
                        if (parts.Length > 1)
                        {
                            if (int.TryParse(parts[0], out var transponderId))
                            {
                                transponder.TransponderId = transponderId;
                                if (int.TryParse(parts[1], out var longNumber))
                                {
                                    transponder.LongNumber = longNumber;
                                    // A long number of 0 skips this check, and a short number
                                    // equal to the long one passes it, so a transponder can be
                                    // listed with the same number in both columns.
                                    if (transponder.LongNumber > 0 && transponder.TransponderId > transponder.LongNumber)
                                    {
                                        transponder.Ok = false;
                                        transponder.Message = "Short number must be in 1st column of file";
                                    }
                                }
                                else if (!string.IsNullOrWhiteSpace(parts[1]))
                                {
                                    // Only a non-blank, non-numeric second column is an error; a
                                    // blank one leaves LongNumber at 0 and the row stays Ok.
                                    transponder.Ok = false;
                                    transponder.Message = "2st column must contain numeric transponder long number";
                                }
                            }
                            else
                            {
                                transponder.Ok = false;
                                transponder.Message = "1st column must contain numeric transponder id (short number)";
                            }
                        }
                        else
                        {
                            transponder.Ok = false;
                            transponder.Message = "Line must have two values separated by a comma";
                        }
                        loaded.Add(transponder);
                    }
                }

                return loaded;
            });

            // Each load replaces the previous preview rather than adding to it.
            Transponders.Clear();
            Transponders.AddRange(transponders);

            var warningCount = 0;
            // Existing entries whose id also appears in the file are left out, because the file's
            // row stands for them; the rest enter with a null import, so they can cause clashes
            // but are never marked. File rows of every status take part, so a row that already
            // failed parsing can still clash.
            var duplicates = _existingTransponders.Where((et) => 
                    et.LongNumber > 0 && 
                    !transponders.Any(t => et.TransponderId == t.TransponderId))
                .ToList()
                .Select(ut => (ut.LongNumber, ut.TransponderId, (ImportTransponder)null))
                .Concat(transponders.Select(t => (t.LongNumber, t.TransponderId, t)))
                .ToList()
                .Where(t => t.Item1 > 0)
                .GroupBy(t => t.Item1)
                .Where(x => x.Count() > 1)
                .ToList();

            // Each group is one long number above zero held by more than one entry. Example:
            // existing id 3 with long 1000 is absent from the file, and the file has row "5,1000";
            // they group as ids 3 and 5, and row 5 gets "Duplicate with 3".
            foreach (var duplicate in duplicates)
            {
                var allIds = duplicate.Select(x => x.Item2).ToList();
                foreach (var (longNumber, transponderId, import) in duplicate)
                {
                    if (import != null)
                    {
                        import.Ok = false;
                        // An earlier parse message is kept, so a row reports only its first
                        // problem.
                        if (string.IsNullOrWhiteSpace(import.Message))
                        {
                            import.Message = $"Duplicate with {string.Join(",", allIds.Where(x => x != import.TransponderId))}";
                        }
                    }
                }
            }

            // Counts every row that is not Ok, both parse errors and clashes; when it is zero,
            // Warning stays the empty string set at the start.
            warningCount = transponders.Count(t => !t.Ok);

            if (warningCount > 0)
            {
                Warning = $"The file contains {warningCount} errors.  See the Message column for details. Rows with errors will NOT be imported";
            }
            // Needed because the Ok flags changed after the rows were added to the collection,
            // which raises no notification on its own.
            NotifyOfPropertyChange(nameof(CanSaveChanges));
        }

        /// <summary>
        /// Saves the contents of the file to the transponder database.
        /// </summary>
        /// <returns></returns>
        public async Task SaveChanges()
        {
            // Setting Saving first turns CanSaveChanges false while the request is pending.
            Saving = true;
            Message = "Saving changes....";
            try
            {
                // Only Ok rows with a positive id are sent; a line such as "0,5" parses as Ok but
                // is dropped here.
                var result = await _timingServiceClient.SaveTransponders(Transponders.Where(t => t.Ok && t.TransponderId > 0).Select(t => new TransponderInfo
                {
                    TransponderId = t.TransponderId,
                    LongNumber = t.LongNumber
                }).ToArray());

                Message = result.Success ? "Save complete" : $"Save failed: {result.Error}";
            }
            finally
            {
                // Saving is reset even if the call throws; the exception then leaves this method
                // and Message keeps its in-progress text.
                Saving = false;
            }
        }
    }
}
