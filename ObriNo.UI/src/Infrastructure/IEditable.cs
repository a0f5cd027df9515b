/*
 * Same members as the BindingAdapters IEditable, but declared separately in the Infrastructure
 * namespace.
 */
using System.Reflection;

namespace ObriNo.UI.Infrastructure
{
    internal interface IEditable
    {
        object WrappedInstance { get; }

        object ReadProperty(PropertyInfo property);
        void WriteProperty(PropertyInfo property, object value);
    }
}
