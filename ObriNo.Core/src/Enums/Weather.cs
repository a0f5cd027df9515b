using System.ComponentModel;

namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Weather during a session. Unknown means not recorded.
    /// </summary>
    public enum Weather
    {
        [Description("Not set")]
        Unknown = 0,
        [Description("Sunny")]
        Sun = 1,
        [Description("Light cloud")]
        LightCloud = 2,
        [Description("Overcast")]
        Overcast = 3,
        [Description("Raining")]
        Rain = 4,
        [Description("Showers")]
        Showers = 5
    }
}
