/*
 * Fuel level categories; Unknown has value zero, so it is the enum's default.
 */
namespace ObriNo.UI.Modules.Maintenance
{
    public enum FuelState
    {
        Unknown,

        Low,

        Warn,

        Good
    }
}
