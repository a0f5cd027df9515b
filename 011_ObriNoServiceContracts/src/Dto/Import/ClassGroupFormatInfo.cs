namespace ObriNoService.Contracts.Dto.Import
{
    /// <summary>
    /// None is 0, the default when no class grouping format is given.
    /// </summary>
    public enum ClassGroupFormatInfo { None, Heats, Template }
}
