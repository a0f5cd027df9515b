namespace RaceManagement.Core.Model.Maintenance
{
    /// <summary>
    /// settings relating to the maintenance module of the application
    /// </summary>
    public class KartMaintenanceSettings : IEntity
    {
        /// <summary>
        /// the id of the kartMaintenanceSettings - always 1 as there is onlt a single row
        /// </summary>
        public virtual int Id { get; set; }
        
        /// <summary>
        /// how many laps can be completed on a kart before refueling is required
        /// </summary>
        public virtual int FuelLapsPerTank { get; set; }
    }
}
