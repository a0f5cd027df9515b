using System.ComponentModel;
using System.Linq;
using System.Reflection;
using ObriNo.Core.Attributes;

namespace ObriNo.Core.Extensions
{
    /// <summary>
    /// Provides simple functions to extract atrribute value from Enum list and other types.
    /// </summary>
    public static class DescriptionExtension
    {
        /// <summary>
        /// Enum value is stored in Description attribute of .NET framework
        /// </summary>
        /// <param name="value">Enum item to apply on</param>
        /// <returns></returns>
        public static string Description(this object value)
        {
            // get attributes  
            var field = value.GetType().GetField(value.ToString());
            if (field == null)
            {
                // Values with no matching field fall back to ToString.
                return value.ToString();
            }
            // The first DescriptionAttribute wins; without one the value's ToString is used.
            var attribs = field.GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[] ?? new DescriptionAttribute[0];
            // return description
            return attribs.Length == 0 ? value.ToString() : attribs[0].Description;
        }
    }
}
