using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace ObriNo.UI.Infrastructure.BindingAdapters.Metadata;

/// <summary>
/// Builds and caches the property descriptors of an editable type: the wrapped type's public
/// properties go through the adapter's ReadProperty and WriteProperty, and the editable type's own
/// public properties that the wrapped type lacks go through delegates on the editable itself.
/// </summary>
internal static class TypeMetaDataRepository
{
    private static readonly Dictionary<(Type, Type), TypeMetaData> Cache = new();
    private static readonly object CacheLock = new();

    public static TypeMetaData GetFor(Type editableType, Type actualType)
    {
        // The lookup and the build share one lock, so each pair of types is built once even when
        // several threads ask. Every later call gets the same metadata.
        lock (CacheLock)
        {
            if (!Cache.TryGetValue((editableType, actualType), out var metaData))
            {
                metaData = Build(editableType, actualType);
                Cache.Add((editableType, actualType), metaData);
            }

            return metaData;
        }
    }

    /// <summary>
    /// Indexers are left out because a descriptor cannot pass index arguments.
    /// </summary>
    private static TypeMetaData Build(Type editableType, Type actualType)
    {
        var descriptors = new List<PropertyDescriptor>();
        var wrappedProperties = actualType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0)
            .ToList();

        foreach (var property in wrappedProperties)
        {
            var wrapped = property;
            // A component that is not an IEditable is read and written on the property itself, so
            // the descriptor also works on the wrapped type. A property without a setter gets no
            // writer.
            descriptors.Add(new DelegatePropertyDescriptor(wrapped.Name, editableType, wrapped.PropertyType,
                component => component is IEditable editable ? editable.ReadProperty(wrapped) : wrapped.GetValue(component),
                wrapped.CanWrite
                    ? (component, value) =>
                    {
                        if (component is IEditable editable)
                        {
                            editable.WriteProperty(wrapped, value);
                        }
                        else
                        {
                            wrapped.SetValue(component, value);
                        }
                    }
                    : null));
        }

        // When the editable type is the wrapped type, all its properties were covered above.
        if (editableType != actualType)
        {
            // Names are matched, not properties. An editable property named like a wrapped one is
            // hidden by it, so each name has one descriptor.
            var wrappedNames = new HashSet<string>(wrappedProperties.Select(p => p.Name));
            foreach (var property in editableType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                         .Where(p => p.GetIndexParameters().Length == 0 && !wrappedNames.Contains(p.Name)))
            {
                var reader = DelegatePropertyFactory.CreatePropertyReader(property);
                var writer = DelegatePropertyFactory.CreatePropertyWriter(property);
                // A property with no reader is left out. One with a reader but no writer gets no
                // setter.
                if (reader == null)
                {
                    continue;
                }

                descriptors.Add(new DelegatePropertyDescriptor(property.Name, editableType, property.PropertyType,
                    component => reader.GetValue(component),
                    writer == null ? null : (component, value) => writer.SetValue(component, value)));
            }
        }

        return new TypeMetaData(descriptors);
    }
}
