/*
 * Holds the view models for the championship screens. ChampionshipViewModel is a plain
 * change-notifying record of one championship and its class. CompetitorChampScoresViewModel wraps
 * one competitor's scores DTO and exposes fixed properties plus dynamic columns through
 * ICustomTypeDescriptor, with the string indexer reading and writing those columns against the
 * DTO. Its score setters write through the DTO and then raise PropertyChanged with column names
 * built as "R{round}" or "R{round}{type}{number}". Score view models it hands out send must-count
 * toggles back through OnMustCountChanged, which updates the DTO, reports any changed score
 * through the constructor callback and raises the matching column change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace ObriNo.UI.Modules.Championships
{
    /// <summary>
    /// Every property stores its value through the base Set helper, passing the backing field by
    /// ref.
    /// </summary>
    public class ChampionshipViewModel : Core.UI.Infrastructure.NotifyObject
    {
        bool _itemSelected;
        int _championshipId;
        string _name;
        int _classId;
        string _classCode;
        string _className;
        bool _archived;

        public int ChampionshipId
        {
            get { return _championshipId; }
            set { Set(ref _championshipId, value); }
        }
        public string Name
        {
            get { return _name; }
            set { Set(ref _name, value); }
        }
        public int ClassId
        {
            get { return _classId; }
            set { Set(ref _classId, value); }
        }
        public string ClassCode
        {
            get { return _classCode; }
            set { Set(ref _classCode, value); }
        }
        public string ClassName
        {
            get { return _className; }
            set { Set(ref _className, value); }
        }
        public bool ItemSelected
        {
            get { return _itemSelected; }
            set { Set(ref _itemSelected, value); }
        }
        public bool Archived
        {
            get { return _archived; }
            set { Set(ref _archived, value); }
        }
    }

    /// <summary>
    /// Component-model consumers see the descriptors supplied at construction as this object's
    /// properties, alongside the fixed read-only CLR properties below.
    /// </summary>
    public class CompetitorChampScoresViewModel : System.ComponentModel.ICustomTypeDescriptor, System.ComponentModel.INotifyPropertyChanged
    {
        private readonly ObriNoService.Contracts.Dto.CompetitorChampScoresInfo _scores;
        private readonly Action<ObriNoService.Contracts.Dto.ChampionshipScoreInfo> _onScoreChanged;
        private readonly Dictionary<string, System.ComponentModel.PropertyDescriptor> _columnMap;
        /// <summary>
        /// Created once per instance and given to every ScoreInfoViewModel this object creates, so
        /// all their must-count toggles funnel into OnMustCountChanged.
        /// </summary>
        private readonly Action<Tuple<ObriNoService.Contracts.Dto.ChampionshipScoreInfo, bool>> _onMustCountChanged;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public CompetitorChampScoresViewModel(ObriNoService.Contracts.Dto.CompetitorChampScoresInfo scores,
            IEnumerable<System.ComponentModel.PropertyDescriptor> columnMap,
            Action<ObriNoService.Contracts.Dto.ChampionshipScoreInfo> onScoreChanged)
        {
            _scores = scores;
            _onScoreChanged = onScoreChanged;
            _onMustCountChanged = p => OnMustCountChanged(p.Item1, p.Item2);
            // Keyed by descriptor Name, so two descriptors with the same name make ToDictionary
            // throw here.
            _columnMap = columnMap.ToDictionary(p => p.Name, p => p);
        }

        /// <summary>
        /// Descriptors are applied to the wrapped DTO, not to this object. An unknown name returns
        /// null on read and is silently ignored on write.
        /// </summary>
        public object this[string name]
        {
            get
            {
                System.ComponentModel.PropertyDescriptor descriptor;
                if (!_columnMap.TryGetValue(name, out descriptor))
                {
                    return null;
                }
                return descriptor.GetValue(_scores);
            }
            set
            {
                System.ComponentModel.PropertyDescriptor descriptor;
                if (_columnMap.TryGetValue(name, out descriptor))
                {
                    descriptor.SetValue(_scores, value);
                }
            }
        }

        public int Position
        {
            get { return _scores.Position; }
        }

        public int CompetitorId
        {
            get { return _scores.CompetitorId; }
        }

        public string CompetitorNumber
        {
            get { return _scores.CompetitorNumber; }
        }

        public string CompetitorName
        {
            get { return _scores.CompetitorName; }
        }

        public string SubClass
        {
            // A sub class of "A" for a novice gives "A N". A non-novice gets the sub class
            // unchanged.
            get { return _scores.CompetitorSubClass + (_scores.IsCompetitorNovice ? " N" : ""); }
        }

        public double Total
        {
            get { return _scores.TotalScore; }
        }

        public double ToCount
        {
            get { return _scores.BestScore; }
        }

        /// <summary>
        /// A tiebreak of 0 means none: the getter turns 0 into null and the setter turns null back
        /// into 0, so an explicit 0 cannot be told apart from an empty value.
        /// </summary>
        public short? Tiebreak
        {
            get
            {
                if (_scores.Tiebreak != 0)
                {
                    return _scores.Tiebreak;
                }

                return null;
            }
            set { _scores.Tiebreak = value ?? 0; }
        }

        /// <summary>
        /// Unlike SetPenalty, this setter passes null through to the DTO unchanged.
        /// </summary>
        public double? Penalty
        {
            get { return _scores.Penalty; }
            set { _scores.Penalty = value; }
        }

        public string Chassis
        {
            get { return _scores.Chassis; }
        }

        public string Engine
        {
            get { return _scores.Engine; }
        }

        public string Team
        {
            get { return _scores.Team; }
        }

        AttributeCollection System.ComponentModel.ICustomTypeDescriptor.GetAttributes()
        {
            return AttributeCollection.Empty;
        }

        string System.ComponentModel.ICustomTypeDescriptor.GetClassName()
        {
            return typeof(CompetitorChampScoresViewModel).FullName;
        }

        string System.ComponentModel.ICustomTypeDescriptor.GetComponentName()
        {
            return (typeof(CompetitorChampScoresViewModel).Name);
        }

        System.ComponentModel.TypeConverter System.ComponentModel.ICustomTypeDescriptor.GetConverter()
        {
            return null;
        }

        System.ComponentModel.EventDescriptor System.ComponentModel.ICustomTypeDescriptor.GetDefaultEvent()
        {
            return null;
        }

        System.ComponentModel.PropertyDescriptor System.ComponentModel.ICustomTypeDescriptor.GetDefaultProperty()
        {
            return null;
        }

        object System.ComponentModel.ICustomTypeDescriptor.GetEditor(Type editorBaseType)
        {
            return null;
        }

        EventDescriptorCollection System.ComponentModel.ICustomTypeDescriptor.GetEvents(Attribute[] attributes)
        {
            return EventDescriptorCollection.Empty;
        }

        EventDescriptorCollection System.ComponentModel.ICustomTypeDescriptor.GetEvents()
        {
            return EventDescriptorCollection.Empty;
        }

        /// <summary>
        /// Both overloads ignore the attribute filter and list only the column-map descriptors, so
        /// fixed properties such as Position do not appear here.
        /// </summary>
        System.ComponentModel.PropertyDescriptorCollection System.ComponentModel.ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
        {
            return new System.ComponentModel.PropertyDescriptorCollection(_columnMap.Values.ToArray());
        }

        System.ComponentModel.PropertyDescriptorCollection System.ComponentModel.ICustomTypeDescriptor.GetProperties()
        {
            return new System.ComponentModel.PropertyDescriptorCollection(_columnMap.Values.ToArray());
        }

        /// <summary>
        /// Reports this wrapper as the owner, whereas the indexer hands the DTO to the same
        /// descriptors.
        /// </summary>
        object System.ComponentModel.ICustomTypeDescriptor.GetPropertyOwner(System.ComponentModel.PropertyDescriptor pd)
        {
            return this;
        }

        /// <summary>
        /// A new ScoreInfoViewModel is built on every call. Reading raises no change notification.
        /// </summary>
        public ScoreInfoViewModel GetScore(string typeCode, short roundNumber, short scoreNumber)
        {
            return new ScoreInfoViewModel(_scores.GetScore(typeCode, roundNumber, scoreNumber)) { MustCountChanged = _onMustCountChanged };
        }

        /// <summary>
        /// The type codes passed here are the ones SetScore puts into column names, e.g. heat round
        /// 2 number 1 becomes "R2H1".
        /// </summary>
        public ScoreInfoViewModel GetHeatScore(short roundNumber, short heatNumber)
        {
            return GetScore("H", roundNumber, heatNumber);
        }

        public ScoreInfoViewModel GetPreFinalScore(short roundNumber, short preFinalNumber)
        {
            return GetScore("PF", roundNumber, preFinalNumber);
        }

        public ScoreInfoViewModel GetFinalScore(short roundNumber, short finalNumber)
        {
            return GetScore("F", roundNumber, finalNumber);
        }

        public int? GetBonusPoints(int roundNumber)
        {
            // Takes the first bonus entry for the round. The cast to int? lets a missing round
            // yield null rather than 0.
            return _scores.BonusPoints.Where(x => x.RoundNumber == roundNumber).Select(x => (int?)x.Points).FirstOrDefault();
        }

        public ObriNoService.Contracts.Dto.ChampionshipScoreInfo SetRoundScore(short roundNumber, double? score)
        {
            var result = _scores.SetRoundScore(roundNumber, score);

            // Raised after the DTO update so listeners read the new value. Round 3 raises "R3".
            OnPropertyChanged(string.Format("R{0}", roundNumber));
            return result;
        }

        public ScoreInfoViewModel GetRoundScore(short roundNumber)
        {
            return new ScoreInfoViewModel(_scores.GetRoundScore(roundNumber)) { MustCountChanged = _onMustCountChanged };
        }

        public ObriNoService.Contracts.Dto.ChampionshipScoreInfo SetScore(string typeCode, short roundNumber, short scoreNumber, double? score)
        {
            var result = _scores.SetScore(typeCode, roundNumber, scoreNumber, score);

            OnPropertyChanged(string.Format("R{0}{1}{2}", roundNumber, typeCode, scoreNumber));
            return result;
        }

        /// <summary>
        /// Neither SetTiebreak nor SetPenalty raises PropertyChanged. They return the DTO for the
        /// caller to use.
        /// </summary>
        public ObriNoService.Contracts.Dto.CompetitorChampScoresInfo SetTiebreak(short? value)
        {
            _scores.Tiebreak = value ?? 0;
            return _scores;
        }

        public ObriNoService.Contracts.Dto.CompetitorChampScoresInfo SetPenalty(short? value)
        {
            // A null penalty is stored as 0 here.
            _scores.Penalty = value ?? 0;
            return _scores;
        }

        public void OnMustCountChanged(ObriNoService.Contracts.Dto.ChampionshipScoreInfo score, bool mustCount)
        {
            var changedScore = _scores.SetMustCount(score, mustCount);
            // The outer callback runs only when the DTO reports a changed score. The column
            // notification below is raised either way.
            if (changedScore != null)
                _onScoreChanged(changedScore);
            // A blank session type marks a round-level score, giving "R{round}". Otherwise round
            // 1, type "PF", number 2 gives "R1PF2", matching the names raised by SetRoundScore and
            // SetScore.
            OnPropertyChanged(string.IsNullOrWhiteSpace(score.SessionTypeCode) ? string.Format("R{0}", score.RoundNumber) : string.Format("R{0}{1}{2}", score.RoundNumber, score.SessionTypeCode, score.ScoreNumber));
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local means an unsubscribe between the null check and the
            // call cannot leave it null.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
