/*
 * Entity holding a calculated penalty for a session, with an optional manual penalty beside it.
 */
namespace RaceManagement.Core.Model.Championships
{
    public class ChampionshipPenalty : IEntity
    {
        public virtual int Id { get; set; }
        public virtual Session Session { get; set; }
        public virtual double Penalty { get; set; }
        public virtual double? ManualPenalty { get; set; }
    }
}
