/*
 * Holds one record-lap row: competitor, class and lap time, with display strings derived from
 * them. Accept and Ignore delegate to callbacks set by the owner and pass this row's
 * RaceCompetitorId.
 */
using System;
using System.Threading.Tasks;
using ObriNo.Core.Model;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.CommonViews.Records
{
    public class RecordLapViewModel : NotifyObject
    {
        private string _className;
        private string _competitorName;
        private TimeStamp _lapTime;
        private string _subClass;

        public int RaceCompetitorId { get; set; }

        public string CompetitorName
        {
            get => _competitorName;
            set => Set(ref _competitorName, value);
        }

        public string ClassName
        {
            get => _className;
            set
            {
                Set(ref _className, value);

                // FullClassName is built from ClassName, so its change is raised too.
                NotifyOfPropertyChange("FullClassName");
            }
        }

        public string SubClass
        {
            get => _subClass;
            set
            {
                Set(ref _subClass, value);

                // FullClassName also depends on SubClass.
                NotifyOfPropertyChange("FullClassName");
            }
        }

        /// <summary>
        /// For example, ClassName "Senior" with SubClass "Heavy" gives "Senior (Heavy)"; a null or
        /// whitespace SubClass gives just ClassName.
        /// </summary>
        public string FullClassName => !string.IsNullOrWhiteSpace(SubClass) ? $"{ClassName} ({SubClass})" : ClassName;

        public TimeStamp LapTime
        {
            get => _lapTime;
            set
            {
                Set(ref _lapTime, value);

                // FormattedLapTime is the text form of LapTime, so its change is raised here.
                NotifyOfPropertyChange("FormattedLapTime");
            }
        }

        public string FormattedLapTime => LapTime.ToString();

        /// <summary>
        /// Each callback receives the row's RaceCompetitorId, and Accept does nothing while it is
        /// unset.
        /// </summary>
        public Func<int, Task> AcceptRecord { get; set; }

        public Func<int, Task> IgnoreRecord { get; set; }

        public async Task Accept()
        {
            if (AcceptRecord != null)
            {
                await AcceptRecord.Invoke(RaceCompetitorId);
            }
        }

        /// <summary>
        /// When IgnoreRecord is unset, the call returns without doing anything.
        /// </summary>
        public async Task Ignore()
        {
            if (IgnoreRecord != null)
            {
                await IgnoreRecord.Invoke(RaceCompetitorId);
            }
        }
    }
}
