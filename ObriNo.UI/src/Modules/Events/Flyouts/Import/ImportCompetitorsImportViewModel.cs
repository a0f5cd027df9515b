/*
 * Final step of a competitor import, which takes an already built list of ImportCompetitor rows
 * and sends them to the timing service one at a time. New rows, and existing rows with no event
 * competitor id, go to AddCompetitor, changed existing rows go to UpdateCompetitor, and unchanged
 * existing rows are skipped. Each row's Message records its own outcome, while this view model's
 * Message tracks overall progress. The Importing flag keeps CanImport false while an import runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Client;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Events.Flyouts.Import
{
    public class ImportCompetitorsImportViewModel : NotifyObject
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly int _eventId;
        private readonly Action _close;
        private bool _importing;

        public ImportCompetitorsImportViewModel(ITimingServiceClient timingServiceClient, int eventId, List<ImportCompetitor> competitors, Action close)
        {
            Competitors = new BindableCollection<ImportCompetitor>(competitors);
            _timingServiceClient = timingServiceClient;
            _eventId = eventId;
            _close = close;
        }

        public IObservableCollection<ImportCompetitor> Competitors { get; }

        /// <summary>
        /// Requires at least one row, every row valid and no import in progress, so an empty list
        /// or a single invalid row disables import.
        /// </summary>
        public bool CanImport
        {
            get
            {
                if (Competitors.Count > 0)
                {
                    if (Competitors.All(c => c.Valid))
                    {
                        return !_importing;
                    }
                }
                return false;
            }
        }

        private string _message;

        public string Message
        {
            get => _message;
            set => Set(ref _message, value);
        }

        public bool Importing
        {
            get => _importing;
            set
            {
                Set(ref _importing, value);
                NotifyOfPropertyChange("CanImport");
            }
        }

        public async Task Import()
        {
            try
            {
                Importing = true;
                // Picks rows with no Existing record or with HasChanges set; for example, 10 rows
                // of which 3 are unchanged existing ones gives a total of 7.
                var toImport = Competitors.Where(c => c.Existing == null || c.HasChanges).ToList();

                var count = 1;
                var total = toImport.Count;
                foreach (var toAdd in toImport)
                {
                    // count++ is a post-increment, so the first message reads 1 / total.
                    Message = $"Importing {count++} / {total}";
                    if (toAdd.Existing == null || toAdd.Existing.EventCompetitorId == 0)
                    {
                        // Existing?.CompetitorId passes the known competitor id when an Existing
                        // record has EventCompetitorId 0, and null for brand-new rows.
                        var response = await _timingServiceClient.AddCompetitor(_eventId, toAdd.ClassId, toAdd.Name, null, null, null, toAdd.Number, toAdd.SubClass, null, toAdd.Tx, toAdd.Existing?.CompetitorId, null, null, toAdd.Car, null, null, null, null, null, null, toAdd.ExternalId);
                        toAdd.Message = response.Success ? "Added OK" : response.Error;
                    }
                    else
                    {
                        var response = await _timingServiceClient.UpdateCompetitor(_eventId, toAdd.Existing.EventCompetitorId, toAdd.Name, null, toAdd.Number, toAdd.SubClass, null, toAdd.Tx, null, null, null, toAdd.Car, null, null, null, null, null, null, toAdd.ExternalId);
                        toAdd.Message = response.Success ? "Updated OK" : response.Error;
                    }
                }
                Message = "Import complete";
            }
            catch (Exception ex)
            {
                // An exception stops the loop at the failing row; rows already sent keep their
                // per-row messages.
                Message = "Import failed. " + ex.Message;
            }
            finally
            {
                Importing = false;
            }
        }

    }
}
