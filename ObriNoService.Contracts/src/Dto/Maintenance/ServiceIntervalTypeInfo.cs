/*
 * Unit a service interval is counted in; None is zero and the default.
 */
namespace ObriNoService.Contracts.Dto.Maintenance
{
    public enum ServiceIntervalTypeInfo { None, Laps, Hours }
}
