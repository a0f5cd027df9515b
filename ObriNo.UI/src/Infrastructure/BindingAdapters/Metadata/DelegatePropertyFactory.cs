/*
 * Turns a PropertyInfo into a strongly typed getter or setter delegate. It wraps that delegate in
 * a generic reader or writer closed over the declaring type and the property type, so later calls
 * avoid reflection. A null property gives a null result.
 */
using System;
using System.Reflection;

namespace ObriNo.UI.Infrastructure.BindingAdapters.Metadata;

internal static class DelegatePropertyFactory
{
    public static IDelegatePropertyReader? CreatePropertyReader(PropertyInfo? property)
    {
        IDelegatePropertyReader? reader = null;

        if (property != null)
        {
            // Open instance delegates are built here. The getter's hidden this becomes the Func's
            // first parameter, so one delegate serves every instance of DeclaringType.
            var getFuncType = typeof(Func<,>).MakeGenericType(property.DeclaringType!, property.PropertyType);
            var getPropertyType = typeof(DelegatePropertyReader<,>).MakeGenericType(property.DeclaringType!, property.PropertyType);
            if (property.CanRead)
            {
                var get = property.GetGetMethod();
                var getFunc = Delegate.CreateDelegate(getFuncType, get!);
                reader = (IDelegatePropertyReader?) Activator.CreateInstance(getPropertyType, getFunc);
            }
        }

        return reader;
    }

    public static IDelegatePropertyWriter? CreatePropertyWriter(PropertyInfo? property)
    {
        IDelegatePropertyWriter? writer = null;

        if (property != null)
        {
            var setFuncType = typeof(Action<,>).MakeGenericType(property.DeclaringType!, property.PropertyType);
            var setPropertyType = typeof(DelegatePropertyWriter<,>).MakeGenericType(property.DeclaringType!, property.PropertyType);
            // GetSetMethod() returns only a public setter. Properties with a non-public setter
            // therefore get no writer, and their descriptors end up read-only.
            if (property.CanWrite && property.GetSetMethod() != null)
            {
                var set = property.GetSetMethod();
                var setFunc = Delegate.CreateDelegate(setFuncType, set!);
                writer = (IDelegatePropertyWriter?) Activator.CreateInstance(setPropertyType, setFunc);
            }
        }

        return writer;
    }
}
