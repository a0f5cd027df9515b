/*
 * Contract for a wrapper that exposes its wrapped object and reads or writes that object's
 * properties by PropertyInfo.
 */
using System.Reflection;

namespace ObriNo.UI.Infrastructure.BindingAdapters
{
    internal interface IEditable
    {
        object WrappedInstance { get; }

        object ReadProperty(PropertyInfo property);
        void WriteProperty(PropertyInfo property, object value);
    }
}
