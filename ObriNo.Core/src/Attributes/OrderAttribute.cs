using System;

namespace ObriNo.Core.Attributes
{
    /// <summary>
    ///     The place of an enum item in a list.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class OrderAttribute : Attribute
    {
        public OrderAttribute(int order)
        {
            Order = order;
        }

        public int Order { get; }
    }
}
