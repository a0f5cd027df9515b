using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// A timing line on the track (start/finish, sector, pit) read by a decoder. Persisted entity:
    /// members are virtual so NHibernate can build lazy-loading proxies.
    /// </summary>
    public class Loop : IEntity
    {
        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual LoopType LoopType { get; set; }
        public virtual int Sequence { get; set; }
        public virtual Decoder Decoder { get; set; }
        public virtual bool Disabled { get; set; }
        public virtual bool IsSimulator { get; set; }
        public virtual string Photocell1Channel { get; set; }
        public virtual string Photocell2Channel { get; set; }
        public virtual string ManTriggerChannel { get; set; }
        public virtual string TimeSyncChannel { get; set; }

        public virtual bool IsStart => LoopType.HasFlag(LoopType.StartLine);
        public virtual bool IsFinish => LoopType.HasFlag(LoopType.FinishLine);
        public virtual bool IsSector => LoopType.HasFlag(LoopType.Sectors);
        public virtual bool IsPitIn => LoopType.HasFlag(LoopType.PitEntry);
        public virtual bool IsPitOut => LoopType.HasFlag(LoopType.PitExit);
        public virtual bool IsPit => (LoopType & LoopType.PitLoop) > 0;

        /// <summary>
        /// A loop only used to match transponders to competitors, never to time laps.
        /// </summary>
        public virtual bool IsAssignmentOnly => LoopType == LoopType.Assignment;

        /// <summary>
        /// A short code for logs and lap codes: SF, S1, PI, PO, PIO or A.
        /// </summary>
        public virtual string Code
        {
            get
            {
                if (IsAssignmentOnly) return "A";
                if (IsPitIn && IsPitOut) return "PIO";
                if (IsPitIn) return "PI";
                if (IsPitOut) return "PO";
                if (IsStart || IsFinish) return "SF";
                if (IsSector) return "S" + Sequence;
                return LoopType.ToString();
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
