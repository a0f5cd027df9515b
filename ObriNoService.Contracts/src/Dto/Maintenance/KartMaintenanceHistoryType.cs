namespace ObriNoService.Contracts.Dto.Maintenance
{
    /// <summary>
    /// Kind of record in a kart's maintenance history.
    /// </summary>
    public enum KartMaintenanceHistoryType
    {
        KartMaintenanceHistoryService,
        KartMaintenanceHistoryComponent,
        KartMaintenanceHistoryReport
    }
}
