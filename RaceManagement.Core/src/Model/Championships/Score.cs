/*
 * Immutable value-type record of one championship score: its session type, round, score number,
 * position, an optional value and its flags. Everything is set once in the constructor and read
 * through get-only properties, and ToString renders only the score value.
 */
namespace RaceManagement.Core.Model.Championships
{
    /// <summary>
    /// Being a struct, Score is copied by value. default(Score) has null SessionTypeCode and
    /// ExclusionCode, zero round and score numbers, null Value and Position, and all flags false.
    /// </summary>
    public struct Score
    {
        private readonly string _sessionTypeCode;
        private readonly short _roundNumber;
        private readonly short _scoreNumber;
        private readonly double? _score;
        private readonly bool _dropped;
        private readonly bool _excluded;
        private readonly bool _mustCount;
        private readonly bool _isAdjusted;
        private readonly short? _position;

        /// <summary>
        /// Stores every argument as given, without validation, so a null score, position or
        /// exclusion code stays null.
        /// </summary>
        public Score(string sessionTypeCode, short roundNumber, short scoreNumber, double? score, bool dropped,
            bool excluded, string exclusionCode, bool mustCount, bool isAdjusted, short? position)
        {
            _sessionTypeCode = sessionTypeCode;
            _roundNumber = roundNumber;
            _scoreNumber = scoreNumber;
            _score = score;
            _dropped = dropped;
            _excluded = excluded;
            // ExclusionCode is a get-only auto-property rather than a backing field like the
            // others, and the struct constructor assigns it directly.
            ExclusionCode = exclusionCode;
            _mustCount = mustCount;
            _isAdjusted = isAdjusted;
            _position = position;
        }

        /// <summary>
        /// Null is a valid state for the score here, and ToString turns it into an empty string.
        /// </summary>
        public double? Value
        {
            get { return _score; }
        }

        public bool Dropped
        {
            get { return _dropped; }
        }

        public bool Excluded
        {
            get { return _excluded; }
        }

        public string ExclusionCode { get; }

        public bool MustCount
        {
            get { return _mustCount; }
        }

        public bool IsAdjusted
        {
            get { return _isAdjusted; }
        }

        public string SessionTypeCode
        {
            get { return _sessionTypeCode; }
        }

        public short RoundNumber
        {
            get { return _roundNumber; }
        }

        public short ScoreNumber
        {
            get { return _scoreNumber; }
        }

        public short? Position
        {
            get { return _position; }
        }

        /// <summary>
        /// Uses the current culture's default double format, so 12.5 prints as "12.5" where the
        /// decimal separator is a point and "12,5" where it is a comma. A null value prints as an
        /// empty string.
        /// </summary>
        public override string ToString()
        {
            if (!Value.HasValue)
            {
                return string.Empty;
            }
            return Value.Value.ToString();
        }
    }
}
