/*
 * Collects the settings for a new race and the ordered qualifications that form its grid. It is
 * built either from an existing Session, whose values it reads and whose split flags it writes
 * back, or from explicit values. AddQualifications filters an incoming sequence, renumbers it into
 * the internal list and returns what remains. InsertQualification places one entry by position and
 * shifts the entries after it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ObriNo.Core.Model;
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.SessionTypes;

namespace RaceManagement.Core.Model
{
    public class NewRaceInfo
    {
        private int? _numberToSkip;
        private bool _splitByClass;
        private bool _splitBySubClass;
        private readonly GridTypeBase _gridType;

        private readonly List<Qualification> _qualifications = new List<Qualification>();

        /// <summary>
        /// existingSession and its Track are dereferenced, so neither may be null; ExistingSession
        /// is assigned first so the split setters below write back to it.
        /// </summary>
        public NewRaceInfo(Session existingSession, int maxInRace, int numberOfQualifiers = 0)
        {
            ExistingSession = existingSession;
            RaceName = existingSession.Name;
            TrackName = existingSession.Track.Name;
            MaxInRace = maxInRace;
            NumberOfQualifiers = numberOfQualifiers;
            SplitByClass = existingSession.SplitGridByClass;
            SplitBySubClass = existingSession.SplitGridBySubClass;
            SessionType = existingSession.SessionType;
            GridTiebreak = existingSession.GridTiebreak?.Name;
        }

        public NewRaceInfo(string raceName, string trackName, int maxInRace, int numberOfQualifiers, SessionTypeBase sessionType, IEnumerable<PointsSchemeBase> heatPoints, IEnumerable<PointsSchemeBase> champPoints = null, GridTypeBase grid = null)
        {
            // Only this constructor trims the name.
            RaceName = raceName.Trim();
            TrackName = trackName;
            MaxInRace = maxInRace;
            NumberOfQualifiers = numberOfQualifiers;
            SessionType = sessionType;
            GridTiebreak = null;
            HeatPointsScheme = heatPoints;
            ChampPointsScheme = champPoints;
            _gridType = grid;
        }

        public Session ExistingSession { get; set; }

        /// <summary>
        /// An explicitly set value wins, then the session's value, then 0.
        /// </summary>
        public int NumberToSkip { get { return  _numberToSkip ?? ExistingSession?.NumberToSkip ?? 0; } set { _numberToSkip = value; } }

        public string RaceName { get; private set; }

        public string TrackName { get; set; }

        public int MaxInRace { get; set; }

        public int NumberOfQualifiers { get; set; }

        public int SelectEveryNthDriver { get; set; }

        public int SelectOffset { get; set; }

        public SessionTypeBase SessionType { get; private set; }

        public string GridTiebreak { get; }

        public int GridVersion => ExistingSession?.GridVersion ?? 1;

        public IEnumerable<PointsSchemeBase> HeatPointsScheme { get; set; }

        public IEnumerable<PointsSchemeBase> ChampPointsScheme { get; set; }

        /// <summary>
        /// Uses the session's grid type when a session is attached, otherwise the grid given to the
        /// explicit constructor, which may be null.
        /// </summary>
        public GridTypeBase GridType { get { return ExistingSession != null ? ExistingSession.GridType : _gridType; } }

        public SessionDuration Duration { get; set; }

        /// <summary>
        /// The order classes are put on a split grid, by class code.
        /// </summary>
        public List<string> GridClassOrder { get; set; } = new List<string>();

        /// <summary>
        /// Setting the flag also copies it to the attached session, if any.
        /// </summary>
        public bool SplitByClass
        {
            get { return _splitByClass; }
            set
            {
                _splitByClass = value;
                if (ExistingSession != null)
                {
                    ExistingSession.SplitGridByClass = value;
                }
            }
        }

        public bool SplitBySubClass
        {
            get { return _splitBySubClass; }
            set
            {
                _splitBySubClass = value;
                if (ExistingSession != null)
                {
                    ExistingSession.SplitGridBySubClass = value;
                }
            }
        }

        public void AddQualification(Qualification qualification)
        {
            _qualifications.Add(qualification);
        }

        public void RemoveQualification(Qualification qualification)
        {
            _qualifications.Remove(qualification);
        }

        public IEnumerable<Qualification> AddQualifications(IEnumerable<Qualification> qualifications)
        {
            short newPosition = 0;
            string currentClass = null;
            // A qualification passes the group filter when there is no session, the session has no
            // groups, it has no group, or its group is one of the session's. SelectEveryNthDriver
            // must be nonzero, since the modulo divides by it; with 2 and offset 1 only odd
            // positions pass. Then NumberToSkip are skipped and at most MaxInRace minus
            // NumberOfQualifiers taken.
            foreach (var qualification in qualifications
                .Where(x => ExistingSession == null || !ExistingSession.Groups.Any() || x.Group == null || ExistingSession.Groups.Contains(x.Group))
                .Where(x => x.Position % SelectEveryNthDriver == SelectOffset)
                .Skip(NumberToSkip)
                .Take(MaxInRace - NumberOfQualifiers))
            {
                // On a split grid each new class starts on an even position: if class A fills 0 to
                // 2, newPosition 3 becomes 4 for class B.
                if (SplitByClass && currentClass != qualification.ClassCode)
                {
                    if (newPosition % 2 == 1)
                    {
                        newPosition++;
                    }

                    currentClass = qualification.ClassCode;
                }

                // Overwrites Position on the caller's qualification objects.
                qualification.Position = newPosition++;
                _qualifications.Add(qualification);
            }

            // Skips over the original, unfiltered sequence, and NumberOfCompetitors counts entries
            // added before this call: skipping 2 with 10 in the list returns items from index 12
            // on.
            return qualifications.Skip(NumberToSkip + NumberOfCompetitors);
        }

        public void InsertQualification(Qualification qualification)
        {
            // Inserting at 1 into positions 0, 1, 2 gives 0, new 1, then 2 and 3; with no entry at
            // or after the position, it is appended unchanged.
            var newIndex = qualification.Position;
            var inserted = false;
            for (var i = 0; i < _qualifications.Count; i++)
            {
                if (_qualifications[i].Position >= qualification.Position)
                {
                    if (!inserted)
                    {
                        _qualifications.Insert(i, qualification);
                        inserted = true;
                    }
                    else
                    {
                        _qualifications[i].Position = newIndex;
                    }
                    newIndex++;
                }
            }

            if (!inserted)
            {
                _qualifications.Add(qualification);
            }
        }

        public int NumberOfCompetitors { get { return _qualifications.Count; } }

        /// <summary>
        /// Wraps the live list, so later additions show through the returned collection.
        /// </summary>
        public ReadOnlyCollection<Qualification> Qualifications { get { return new ReadOnlyCollection<Qualification>(_qualifications); } }

        public void Clear()
        {
            _qualifications.Clear();
        }
    }
}
