/*
 * Stores one integer per timing-screen column and raises property-change notifications through the
 * inherited Set and NotifyOfPropertyChange helpers, so bound views can follow each change. Most
 * properties simply store and return their backing field. The three sector columns and the two aux
 * columns are each paired with a boolean Show flag. A paired getter returns 0 while its flag is
 * false, but keeps the stored value. Setting a flag also raises a change for its paired column,
 * because that getter's result depends on the flag.
 */
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    /// <summary>
    /// No call order is required. Every field starts at its default, so all integers read 0 and all
    /// Show flags are false. S1Time, S2Time, S3Time, AuxTimeOfDay and AuxLaptime therefore read 0
    /// until their flag is set to true.
    /// </summary>
    public class ColWidths : NotifyObject
    {
        public int Info
        {
            get
            {
                return _info;
            }
            set
            {
                Set(ref _info, value, nameof(Info));
            }
        }

        public int Number
        {
            get
            {
                return _number;
            }
            set
            {
                Set(ref _number, value, nameof(Number));
            }
        }

        public int RaceTime
        {
            get
            {
                return _raceTime;
            }
            set
            {
                Set(ref _raceTime, value, nameof(RaceTime));
            }
        }

        public int Laps
        {
            get
            {
                return _laps;
            }
            set
            {
                Set(ref _laps, value, nameof(Laps));
            }
        }

        public int LapTime
        {
            get
            {
                return _lapTime;
            }
            set
            {
                Set(ref _lapTime, value, nameof(LapTime));
            }
        }

        /// <summary>
        /// The setter stores the value even while ShowS1 is false. For example, after S1Time = 80
        /// with ShowS1 false, S1Time reads 0. Once ShowS1 becomes true, it reads 80 with no further
        /// assignment.
        /// </summary>
        public int S1Time
        {
            get
            {
                if (ShowS1)
                {
                    return _s1Time;
                }
                return 0;
            }
            set
            {
                Set(ref _s1Time, value, nameof(S1Time));
            }
        }

        /// <summary>
        /// This follows the same gating as S1Time, controlled by ShowS2.
        /// </summary>
        public int S2Time
        {
            get
            {
                if (ShowS2)
                {
                    return _s2Time;
                }
                return 0;
            }
            set
            {
                Set(ref _s2Time, value, nameof(S2Time));
            }
        }

        /// <summary>
        /// This follows the same gating as S1Time, controlled by ShowS3.
        /// </summary>
        public int S3Time
        {
            get
            {
                if (ShowS3)
                {
                    return _s3Time;
                }
                return 0;
            }
            set
            {
                Set(ref _s3Time, value, nameof(S3Time));
            }
        }

        public int Hits
        {
            get
            {
                return _hits;
            }
            set
            {
                Set(ref _hits, value, nameof(Hits));
            }
        }

        public int Signal
        {
            get
            {
                return _signal;
            }
            set
            {
                Set(ref _signal, value, nameof(Signal));
            }
        }

        public int Source
        {
            get
            {
                return _source;
            }
            set
            {
                Set(ref _source, value, nameof(Source));
            }
        }

        public int Transponder
        {
            get
            {
                return _transponder;
            }
            set
            {
                Set(ref _transponder, value, nameof(Transponder));
            }
        }

        public int TimeOfDay
        {
            get
            {
                return _timeOfDay;
            }
            set
            {
                Set(ref _timeOfDay, value, nameof(TimeOfDay));
            }
        }

        /// <summary>
        /// Reads 0 unless ShowAuxTimeOfDay is true. The stored value is kept for when the flag is
        /// turned back on.
        /// </summary>
        public int AuxTimeOfDay
        {
            get
            {
                if (ShowAuxTimeOfDay)
                {
                    return _auxTimeOfDay;
                }
                return 0;
            }
            set
            {
                Set(ref _auxTimeOfDay, value, nameof(AuxTimeOfDay));
            }
        }
        public bool ShowAuxTimeOfDay
        {
            get
            {
                return _showAuxTimeOfDay;
            }
            set
            {
                // The extra AuxTimeOfDay notification is raised only when Set returns true.
                // Bindings on AuxTimeOfDay then re-read the getter, whose result has just switched
                // between 0 and the stored value.
                if (Set(ref _showAuxTimeOfDay, value, nameof(ShowAuxTimeOfDay)))
                {
                    NotifyOfPropertyChange("AuxTimeOfDay");
                }
            }
        }

        /// <summary>
        /// Reads 0 unless ShowAuxLaptime is true. As with the other gated columns, a value assigned
        /// while the column is hidden is kept.
        /// </summary>
        public int AuxLaptime
        {
            get
            {
                if (ShowAuxLaptime)
                {
                    return _auxLaptime;
                }
                return 0;
            }
            set
            {
                Set(ref _auxLaptime, value, nameof(AuxLaptime));
            }
        }

        public bool ShowAuxLaptime
        {
            get
            {
                return _showAuxLaptime;
            }
            set
            {
                // Same pattern as ShowAuxTimeOfDay: the dependent AuxLaptime change is raised only
                // when Set returns true.
                if (Set(ref _showAuxLaptime, value, nameof(ShowAuxLaptime)))
                {
                    NotifyOfPropertyChange("AuxLaptime");
                }
            }
        }

        public bool ShowS1
        {
            get
            {
                return _showS1;
            }
            set
            {
                Set(ref _showS1, value, nameof(ShowS1));
                // This call runs after Set and does not depend on its result. Assigning the same
                // flag value again still raises a change for S1Time.
                NotifyOfPropertyChange(nameof(S1Time));
            }
        }

        public bool ShowS2
        {
            get
            {
                return _showS2;
            }
            set
            {
                Set(ref _showS2, value, nameof(ShowS2));
                // Raised unconditionally, as in ShowS1, so S2Time is re-read on every assignment
                // of the flag.
                NotifyOfPropertyChange(nameof(S2Time));
            }
        }

        public bool ShowS3
        {
            get
            {
                return _showS3;
            }
            set
            {
                Set(ref _showS3, value, nameof(ShowS3));
                // Raised unconditionally, as in ShowS1, so S3Time is re-read on every assignment
                // of the flag.
                NotifyOfPropertyChange(nameof(S3Time));
            }
        }

        #region Private Members

        /// <summary>
        /// These are the backing fields for the properties above. Values of the gated columns live
        /// here even while their getters return 0, which is what lets showing a column restore its
        /// earlier value.
        /// </summary>
        private int _number;
        private int _raceTime;
        private int _laps;
        private int _lapTime;
        private int _s1Time;
        private int _s2Time;
        private int _s3Time;
        private int _hits;
        private int _signal;
        private int _transponder;
        private int _timeOfDay;
        private bool _showS1;
        private bool _showS2;
        private bool _showS3;
        private int _auxTimeOfDay;
        private int _source;
        private bool _showAuxTimeOfDay;
        private int _auxLaptime;
        private bool _showAuxLaptime;
        private int _info;
        #endregion
    }
}
