/*
 * Picks practice, heat and A, B and C final durations for a set of race classes from heat
 * settings, preferring a per-class override over the general default. All five methods share one
 * lookup pattern and differ only in which duration they read.
 */
namespace ObriNoService.Command.Templates
{
    using ObriNoService.Contracts.Dto.Import;

    using System.Collections.Generic;
    using System.Linq;

    internal static class MsaTemplateDefaultsExtensions
    {
        /// <summary>
        /// Any stops at the first code found in ClassOverrides, and the out variable captured by
        /// the lambda keeps that entry; for codes A then B with only B overridden, B's value is
        /// returned. If that first matching entry is null, the default is used even when later
        /// codes have overrides. An empty code list gives the default.
        /// </summary>
        public static string GetPracticeDuration(this HeatSettings defaults, IEnumerable<string> classCodes)
        {
            DurationSettingsInfo clsOverride = null;

            return classCodes.Any(cls => defaults.ClassOverrides.TryGetValue(cls, out clsOverride)) && clsOverride != null
                ? clsOverride.PracticeDuration
                : defaults.PracticeDuration;
        }

        public static string GetHeatDuration(this HeatSettings defaults, IEnumerable<string> classCodes)
        {
            DurationSettingsInfo clsOverride = null;

            return classCodes.Any(cls => defaults.ClassOverrides.TryGetValue(cls, out clsOverride)) && clsOverride != null
                ? clsOverride.HeatDuration
                : defaults.HeatDuration;
        }

        public static string GetAFinalDuration(this HeatSettings defaults, IEnumerable<string> classCodes)
        {
            DurationSettingsInfo clsOverride = null;

            return classCodes.Any(cls => defaults.ClassOverrides.TryGetValue(cls, out clsOverride)) && clsOverride != null
                ? clsOverride.FinalDuration
                : defaults.FinalDuration;
        }

        public static string GetBFinalDuration(this HeatSettings defaults, IEnumerable<string> classCodes)
        {
            DurationSettingsInfo clsOverride = null;

            return classCodes.Any(cls => defaults.ClassOverrides.TryGetValue(cls, out clsOverride)) && clsOverride != null
                ? clsOverride.BFinalDuration
                : defaults.BFinalDuration;
        }

        public static string GetCFinalDuration(this HeatSettings defaults, IEnumerable<string> classCodes)
        {
            DurationSettingsInfo clsOverride = null;

            return classCodes.Any(cls => defaults.ClassOverrides.TryGetValue(cls, out clsOverride)) && clsOverride != null
                ? clsOverride.CFinalDuration
                : defaults.CFinalDuration;
        }
    }
}
