/*
 * Wraps one ignored lap for display, exposing its competitor number, lap time, race competitor id
 * and primary timestamp. Both actions hand the wrapped lap to callbacks supplied by whoever
 * creates the view model, so the view model changes no state itself.
 */
using System;
using System.Threading.Tasks;
using ObriNo.Core.Model;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.CommonViews
{
    public class IgnoredLapViewModel : NotifyObject
    {
        private readonly Func<CompetitorLapInfo, Task> _confirm;
        private readonly CompetitorLapInfo _lap;
        private readonly Func<CompetitorLapInfo, Task> _reinstate;

        public IgnoredLapViewModel(CompetitorLapInfo lap, Func<CompetitorLapInfo, Task> reinstate, Func<CompetitorLapInfo, Task> confirm)
        {
            _lap = lap;
            _reinstate = reinstate;
            _confirm = confirm;
        }

        public string CompetitorNumber => _lap.CompetitorNumber;

        public string Laptime => _lap.LapTime.ToString();

        public int RaceCompetitorId => _lap.RaceCompetitorId;

        public TimeStamp Timestamp => _lap.PrimaryTimestamp;

        public async Task Reinstate()
        {
            await _reinstate(_lap);
        }

        /// <summary>
        /// Remove runs the confirm callback rather than a separate removal routine.
        /// </summary>
        public async Task Remove()
        {
            await _confirm(_lap);
        }
    }
}
