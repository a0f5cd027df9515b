using System.Collections.Generic;
using System.Linq;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// A competitor's place on a grid being built, with the text that explains how it was earned.
    /// </summary>
    public class Qualification
    {
        private readonly IList<string> _drivers;
        private RaceCompetitor _raceCompetitor;

        public Qualification(
            EventCompetitor competitor,
            short position,
            string qualificationText,
            IEnumerable<string> qualificationBreakdown,
            IEnumerable<string> drivers,
            bool dnf,
            bool dns,
            bool disqualified)
        {
            Competitor = competitor;
            Position = position;
            QualificationText = qualificationText;
            QualificationBreakdown = (qualificationBreakdown ?? Enumerable.Empty<string>()).ToList();
            _drivers = (drivers ?? Enumerable.Empty<string>()).ToList();
            Dnf = dnf;
            Dns = dns;
            Dsq = disqualified;
        }

        /// <summary>
        /// The grid place an existing race competitor holds, with its qualification; the race
        /// competitor itself is kept rather than a new one made.
        /// </summary>
        public Qualification(RaceCompetitor raceCompetitor)
            : this(raceCompetitor.EventCompetitor, raceCompetitor.GridPosition, raceCompetitor.Qualification,
                raceCompetitor.QualificationBreakdown, raceCompetitor.Drivers, false, false, false)
        {
            _raceCompetitor = raceCompetitor;
        }

        /// <summary>
        /// A grid place for a transponder that no event competitor is known for.
        /// </summary>
        public Qualification(int transponderNumber, short position, string qualificationText, IEnumerable<string> qualificationBreakdown)
            : this(null, position, qualificationText, qualificationBreakdown, Enumerable.Empty<string>(), false, false, false)
        {
            TransponderNumber = transponderNumber;
        }

        public EventCompetitor Competitor { get; }
        public int TransponderNumber { get; }
        public short Position { get; set; }
        public string QualificationText { get; }
        public IList<string> QualificationBreakdown { get; }
        public bool Dnf { get; }
        public bool Dns { get; }
        public bool Dsq { get; }

        /// <summary>
        /// Grid places added by grid penalties.
        /// </summary>
        public int Penalties { get; set; }

        /// <summary>
        /// The qualifying session (or merge) index the time was set in.
        /// </summary>
        public int SessionIndex { get; set; }

        /// <summary>
        /// The qualifying time as a percentage of the fastest.
        /// </summary>
        public double Percentage { get; set; }

        public IEnumerable<string> TeamDrivers => _drivers;
        public bool IsOwnerDriver => Competitor?.RaceClass?.IsOwnerDriver ?? false;
        public string ClassName => Competitor?.RaceClass?.Name;
        public string GroupName => Competitor?.CompetitorGroupName;
        public int EventCompetitorId => Competitor?.Id ?? 0;
        public CompetitorGroup Group => Competitor?.Group;
        public string ClassCode => Competitor?.RaceClassCode;
        public string Number => Competitor?.Number ?? TransponderNumber.ToString();
        public string Name => Competitor?.Name;
        public string SubClass => Competitor?.SubClass;
        public bool IsNovice => Competitor != null && Competitor.IsNovice;
        public bool IsLateEntry => Competitor != null && Competitor.IsLateEntry;
        public bool IsRacing => Competitor != null && Competitor.IsRacing;
        public bool MissingRegistrationOrder => Competitor != null && (Competitor.RegistrationOrder == null || Competitor.RegistrationOrder <= 0);

        /// <summary>
        /// The entry this place becomes on the grid; made once, on first use.
        /// </summary>
        public RaceCompetitor RaceCompetitor => _raceCompetitor ??= new RaceCompetitor
        {
            EventCompetitor = Competitor,
            GridPosition = Position,
            Qualification = QualificationText,
            QualificationBreakdown = QualificationBreakdown.ToList(),
            Drivers = _drivers.ToList()
        };

        public RaceCompetitor AddToSession(Session session, short gridPosition)
        {
            return session.AddCompetitor(Competitor, gridPosition, QualificationText, QualificationBreakdown, _drivers);
        }
    }
}
