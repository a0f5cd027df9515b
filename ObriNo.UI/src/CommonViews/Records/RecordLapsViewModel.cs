/*
 * Holds a session's pending record laps and lets the user accept or ignore each one through the
 * timing service. UpdateRecordLaps replaces both the rows and the stored session id, and wires
 * each row's callbacks to this model's private handlers. Each handler sends the stored session id
 * and the row's competitor id, then removes the matching row when the service reports success.
 * ShowRecordLapsPanel is derived from the row count, so its change is raised after every update or
 * removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Model;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.CommonViews.Records
{
    public class RecordLapsViewModel : ScreenEx
    {
        private readonly ITimingServiceClient _timingServiceClient;

        /// <summary>
        /// This is the session that accept and ignore calls act on. It is replaced on each
        /// UpdateRecordLaps call.
        /// </summary>
        private int _sessionId;

        public RecordLapsViewModel(ITimingServiceClient timingServiceClient)
        {
            _timingServiceClient = timingServiceClient;

            RecordLaps = new BindableCollection<RecordLapViewModel>();
        }

        public IObservableCollection<RecordLapViewModel> RecordLaps { get; }

        public bool ShowRecordLapsPanel => RecordLaps.Count > 0;

        public void UpdateRecordLaps(int sessionId, IEnumerable<ConfirmedResultInfo> records)
        {
            // Later accept and ignore calls use this id, so rows from an earlier update act on
            // whichever session was stored last.
            _sessionId = sessionId;

            // Earlier rows are dropped rather than merged with the new records.
            RecordLaps.Clear();
            RecordLaps.AddRange(records.Select(r => new RecordLapViewModel()
            {
                RaceCompetitorId = r.RaceCompetitorId,
                CompetitorName = r.Name,
                ClassName = r.CompetitorClass,
                SubClass = r.CompetitorSubClass,
                LapTime = r.BestLaptime,
                AcceptRecord = AcceptRecord,
                IgnoreRecord = IgnoreRecord
            }));

            // ShowRecordLapsPanel is computed from the count and does not raise its own change.
            this.NotifyOfPropertyChange("ShowRecordLapsPanel");
        }

        private async Task AcceptRecord(int raceCompetitorId)
        {
            try
            {
                var response = await _timingServiceClient.AcceptTrackRecord(_sessionId, raceCompetitorId);
                // On failure or an exception the row stays in the list, so the user can try again.
                if (response.Success)
                {
                    // If several rows share a competitor id, only the first is removed. If the row
                    // is gone already, nothing is removed, but the panel change is still raised.
                    var recordLap = RecordLaps.FirstOrDefault(x => x.RaceCompetitorId == raceCompetitorId);
                    if (recordLap != null)
                    {
                        RecordLaps.Remove(recordLap);
                    }

                    this.NotifyOfPropertyChange("ShowRecordLapsPanel");
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task IgnoreRecord(int raceCompetitorId)
        {
            try
            {
                // Works like AcceptRecord but calls the ignore operation instead.
                var response = await _timingServiceClient.IgnoreTrackRecord(_sessionId, raceCompetitorId);
                if (response.Success)
                {
                    var recordLap = RecordLaps.FirstOrDefault(x => x.RaceCompetitorId == raceCompetitorId);
                    if (recordLap != null)
                    {
                        RecordLaps.Remove(recordLap);
                    }

                    this.NotifyOfPropertyChange("ShowRecordLapsPanel");
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
