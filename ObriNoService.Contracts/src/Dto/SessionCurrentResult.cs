/*
 * Builds a serializable snapshot of a timing session: identity, formatted duration, decimal
 * places, weather and, when given, the competitor result rows. The shorter constructor fills the
 * session-level fields and leaves the result empty and unavailable. The longer constructor chains
 * to it, then marks the result available, works out elapsed race time and copies the rows.
 * CalculateGridStatus is a static helper that reads no instance state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;

namespace ObriNoService.Contracts.Dto
{
    [DataContract]
    [Serializable]
    public class SessionCurrentResult
    {
        /// <summary>
        /// Both other constructors pass through here, so Result is an empty array rather than null
        /// when no rows are supplied.
        /// </summary>
        public SessionCurrentResult()
        {
            Result = new ResultCompetitorInfo[0];
        }

        /// <summary>
        /// Clear is not set here and stays false. MultiCls is true only for two or more classes: 1
        /// class gives false, 3 give true. State and EventType hold enum names, and DecPlaces holds
        /// the precision enum's numeric value.
        /// </summary>
        public SessionCurrentResult(int sessionId, int eventId, string sessionName, DateTime sessionStartTime, string sessionType, bool isRace, WeatherStatusInfo weatherStatus, TimingState timingState, int numberOfClasses, SessionDuration sessionDuration, EventType eventType, TimeStamp.Precision precision) : this()
        {
            State = timingState.ToString();
            SessionId = sessionId;
            EventId = eventId;
            EventType = eventType.ToString();
            SessionName = sessionName;
            SessionStartTime = sessionStartTime;
            SessionType = sessionType; 
            IsRace = isRace;
            ResultAvailable = false;
            RaceTime = TimeStamp.Zero;
            MultiCls = numberOfClasses > 1;

            FormattedDuration = FormatDuration(sessionDuration);
            DecPlaces = (int)precision;

            // Weather fields stay null unless a status object exists and its weather is known.
            // Temperature and track condition are then each added only when they are known
            // themselves.
            if (weatherStatus != null && weatherStatus.Weather != ObriNo.Core.Enums.Weather.Unknown)
            {
                Weather = weatherStatus.Weather.Description();

                if (weatherStatus.AirTemp.HasValue)
                {
                    Temperature = weatherStatus.AirTemp;
                }

                if (weatherStatus.TrackCondition != ObriNo.Core.Enums.TrackCondition.Unknown)
                {
                    TrackCondition = weatherStatus.TrackCondition.Description();
                }
            }
        }

        /// <summary>
        /// Time and TimePlusLap durations are rendered from ToTimeSpan. Laps and any other unit use
        /// the duration's own FormattedValue, and a null duration gives an empty string.
        /// </summary>
        private string FormatDuration(SessionDuration sessionDuration)
        {
            if (sessionDuration == null)
            {
                return string.Empty;
            }

            switch (sessionDuration.Units)
            {
                case SessionDuration.Unit.Time:
                case SessionDuration.Unit.TimePlusLap:
                    {
                        TimeSpan timespan = sessionDuration.ToTimeSpan();

                        // Hours are shown only when they are non-zero: 1 h 5 min gives "1:05:00",
                        // and 15 min gives "15:00".
                        if (timespan.Hours > 0)
                        {
                            return timespan.ToString("h\\:mm\\:ss");
                        }
                        else
                        {
                            return timespan.ToString("m\\:ss");
                        }
                    }
                case SessionDuration.Unit.Laps:
                default:
                    {
                        return sessionDuration.FormattedValue;
                    }
            }
        }

        /// <summary>
        /// Every session field is set by the chained constructor before ResultAvailable and
        /// RaceTime are overwritten here.
        /// </summary>
        public SessionCurrentResult(int sessionId, int eventId, string sessionName, DateTime sessionStartTime, string sessionType, bool isRace, WeatherStatusInfo weatherStatus, TimingState timingState, IReadOnlyCollection<ResultCompetitorInfo> currentResult, int numberOfClasses, SessionDuration sessionDuration, EventType eventType, TimeStamp.Precision precision) : this(sessionId, eventId, sessionName, sessionStartTime, sessionType, isRace, weatherStatus, timingState, numberOfClasses, sessionDuration, eventType, precision)
        {
            ResultAvailable = true;
            // Clear is derived from ResultAvailable, so it is false for every result built this
            // way.
            Clear = !ResultAvailable;
            // DateTime.MinValue marks a start time that was never set and gives zero. Otherwise
            // the value is seconds elapsed since local now; a start 90 s ago gives a 90-second
            // TimeStamp.
            RaceTime = sessionStartTime == DateTime.MinValue ? TimeStamp.Zero : new TimeStamp(DateTime.Now.Subtract(sessionStartTime).TotalSeconds);
            // ToArray copies the rows, so later changes to the passed collection do not reach
            // Result. A null collection makes ToArray throw.
            Result = currentResult.ToArray();
        }

        /// <summary>
        /// The even-and-before-first-odd case overrides any comparison and reports MovedUp.
        /// Otherwise a class position below the grid position is MovedUp, above it is MovedDown,
        /// and equal is InPosition. For example, grid 5 and actual 3 give MovedUp.
        /// </summary>
        public static GridStatus CalculateGridStatus(int classGridPosition, int actualClassPosition, bool isEven, bool isBeforeFirstOdd)
        {
            if (isEven && isBeforeFirstOdd)
            {
                return GridStatus.MovedUp;
            }
            else if (actualClassPosition == classGridPosition)
            {
                return GridStatus.InPosition;
            }
            else if (actualClassPosition < classGridPosition)
            {
                return GridStatus.MovedUp;
            }
            else if (actualClassPosition > classGridPosition)
            {
                return GridStatus.MovedDown;
            }

            return GridStatus.None;
        }

        [DataMember]
        public int SessionId { get; set; }

        [DataMember]
        public int EventId { get; set; }

        [DataMember]
        public string EventType { get; set; }

        /// <summary>
        /// The constructors never set Sequence, PublisherId, NumberOfSplits or the Show flags;
        /// these keep their defaults until a caller assigns them.
        /// </summary>
        [DataMember]
        public int Sequence { get; set; }

        [DataMember]
        public string SessionName { get; set; }

        [DataMember]
        public string FormattedDuration { get; set; }

        [DataMember]
        public int DecPlaces { get; set; }

        [DataMember]
        public DateTime SessionStartTime { get; set; }

        [DataMember]
        public TimeStamp RaceTime { get; set; }

        [DataMember]
        public string SessionType { get; set; }

        [DataMember]
        public bool IsRace { get; set; }

        [DataMember]
        public bool MultiCls { get; set; }

        [DataMember]
        public string Weather
        {
            get;
            set;
        }

        [DataMember]
        public int? Temperature
        {
            get;
            set;
        }

        [DataMember]
        public string TrackCondition
        {
            get;
            set;
        }

        [DataMember]
        public bool ResultAvailable { get; set; }

        [DataMember]
        public bool Clear { get; set; }

        [DataMember]
        public string State
        {
            get;
            set;
        }

        /// <summary>
        /// Only the constructors replace this array, because the setter is private.
        /// </summary>
        [DataMember]
        public ResultCompetitorInfo[] Result { get; private set; }

        [DataMember]
        public Guid PublisherId { get; set; }

        [DataMember]
        public int NumberOfSplits { get; set; }

        [DataMember]
        public bool ShowTyres { get; set; }

        [DataMember]
        public bool ShowNat { get; set; }

        [DataMember]
        public bool ShowStops { get; set; }

        [DataMember]
        public bool ShowGrid { get; set; }
    }
}
