using System.Linq;
using System.Reflection;
using ObriNo.Core.Attributes;

namespace ObriNo.Core.Extensions
{
    /// <summary>
    ///     Provides simple functions to extract atrribute value from Enum list and other types.
    /// </summary>
    public static class AttributeExtensions
    {
        /// <summary>
        ///     Order value is stored in the Order attribute of the enum item
        /// </summary>
        /// <param name="value">Enum item to apply on</param>
        /// <returns></returns>
        public static int Order(this object value)
        {
            // get attributes  
            var field = value.GetType().GetField(value.ToString());
            // A value with no field of its name, such as a non-enum or combined flags, gets order
            // 0.
            if (field == null)
            {
                return 0;
            }

            var attribs = (OrderAttribute[])field.GetCustomAttributes(typeof(OrderAttribute), false);

            // return order
            if (attribs == null || attribs.Length == 0)
            {
                return 0; // check any attributes we have
            }
            // Only the first OrderAttribute is used; a field without one also gets 0.
            return attribs[0].Order;
        }
    }
}
