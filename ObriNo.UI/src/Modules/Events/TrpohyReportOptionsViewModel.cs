/*
 * Gathers trophy choices for one event's report: a best-lap trophy flag and one entry per race
 * class with its competitor and novice counts and a proposed trophy count. Initialize sets the
 * defaults and loads the per-class figures from the timing service. It swallows any failure, so a
 * failed load adds no class entries.
 */
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using Caliburn.Micro;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Events
{
    public class TrpohyReportOptionsViewModel : NotifyObject, IPrintOptions
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly int _eventId;
        private bool _bestLapTrophy;

        public TrpohyReportOptionsViewModel(ITimingServiceClient timingServiceClient, int eventId)
        {
            _timingServiceClient = timingServiceClient;
            _eventId = eventId;
            ClassOptions = new BindableCollection<ClassTrophyOption>();
        }

        public bool BestLapTrophy
        {
            get { return _bestLapTrophy; }
            set { Set(ref _bestLapTrophy, value, nameof(BestLapTrophy)); }
        }

        public IObservableCollection<ClassTrophyOption> ClassOptions { get; private set; }

        public async Task Initialize()
        {
            try
            {
                // Set before the service call, so the flag is true even when the request fails.
                BestLapTrophy = true; // Defaults.

                GetEventCompetitorInfoArgs.Response competitorsResponse = await _timingServiceClient.GetEventCompetitorInfo(_eventId);

                if (competitorsResponse.Success)
                {
                    ClassOptions.Clear();
                    ClassOptions.AddRange(competitorsResponse.CompetitorsByClass.Select(
                        c => new ClassTrophyOption()
                        {
                            ChampionshipId = c.ChampionshipId,
                            ClassName = c.RaceClassName,
                            NumberOfCompetitors = c.NumberOfCompetitors,
                            NumberOfNovices = c.NumberOfNovices,
                            NumberOfTrophies = Math.Max(c.NumberOfCompetitors / 5, 1)
                        }));
                }
            }
            catch (Exception)
            {
                // Fail silently.
            }
        }

        public bool IsValid => true;

        /// <summary>
        /// Plain auto-properties, so editing them raises no change notification of their own.
        /// </summary>
        public class ClassTrophyOption : NotifyObject
        {
            public string ClassName { get; set; }

            public int ChampionshipId { get; set; }

            public int NumberOfTrophies { get; set; }

            public int NumberOfCompetitors { get; set; }

            public int NumberOfNovices { get; set; }
        }
    }
}
