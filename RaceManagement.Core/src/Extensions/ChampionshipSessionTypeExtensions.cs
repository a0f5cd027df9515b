using System.Reflection;
using RaceManagement.Core.Attributes;
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Extensions
{
    public static class ChampionshipSessionTypeExtensions
    {
        /// <summary>
        /// Gets the code for the specified ChampionshipSessionType
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The code; the string value of the enum if it has no field; otherwise an empty string.</returns>
        public static string Code(this ChampionshipSessionType value)
        {
            var field = value
                .GetType()
                .GetField(value.ToString());

            // The field is null when the value is not a named member, such as a cast number, so
            // the numeric text is returned.
            if (field == null)
                return value.ToString();

            var attributes = field
                .GetCustomAttributes(typeof(CodeAttribute), false) as CodeAttribute[];

            // A named member without a CodeAttribute yields an empty string, not its name.
            if (attributes == null || attributes.Length == 0)
                return "";

            return attributes[0].Code;
        }
    }
}
