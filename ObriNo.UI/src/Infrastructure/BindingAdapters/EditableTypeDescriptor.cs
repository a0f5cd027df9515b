/*
 * Builds a type descriptor that exposes a type's properties through metadata from
 * TypeMetaDataRepository. The constructor walks up the base classes to find a generic
 * EditableAdapter base. It then asks the repository for metadata keyed by both the requested type
 * and that base's first type argument. The property queries serve the cached descriptors from that
 * metadata.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using ObriNo.UI.Infrastructure.BindingAdapters.Metadata;

namespace ObriNo.UI.Infrastructure.BindingAdapters;

[SuppressMessage("ReSharper", "ArgumentsStyleNamedExpression")]
public sealed class EditableTypeDescriptor : CustomTypeDescriptor
{
    private readonly TypeMetaData _context;

    public EditableTypeDescriptor(Type objectType)
    {
        // Try to detect editable type...
        var editableType = objectType;
        // Falls back to the requested type itself when no EditableAdapter base is found.
        var actualType = objectType;
        var currentType = editableType.BaseType;
        var found = false;
        while (currentType != null && found == false)
        {
            // Only the type name is compared, for example "EditableAdapter`1", so the generic base
            // matches whatever its type argument. For class Foo : EditableAdapter<Bar>, actualType
            // becomes Bar.
            if (currentType.Name == typeof(EditableAdapter<>).Name)
            {
                var genericArgumentsCount = currentType.GetGenericArguments().Length;
                if (genericArgumentsCount > 0)
                {
                    actualType = currentType.GetGenericArguments()[0];
                    found = true;
                }
            }

            if (!found)
            {
                // The walk stops below object. If the requested type derives straight from object,
                // the loop checks object once and then ends with currentType null.
                currentType = currentType.BaseType != typeof(object) ? currentType.BaseType : null;
            }
        }

        _context = TypeMetaDataRepository.GetFor(editableType, actualType);
    }

    /// <summary>
    ///     Adapter for GetProperties method.
    /// </summary>
    public override PropertyDescriptorCollection GetProperties()
    {
        // A new collection is built on each call over the same cached descriptor instances.
        return new PropertyDescriptorCollection(_context.PropertyDescriptors.ToArray());
    }

    /// <summary>
    ///     Adapter for GetProperties method.
    /// </summary>
    /// <param name="attributes">An array of type <see cref="Attribute" />.</param>
    /// <returns>A PropertyDescriptorCollection with the properties.</returns>
    public override PropertyDescriptorCollection GetProperties(Attribute[]? attributes)
    {
        var result = new List<PropertyDescriptor>();

        foreach (PropertyDescriptor property in GetProperties())
        {
            // An empty attribute array keeps every property. Otherwise a property is kept when it
            // carries at least one of the given attributes, not all of them.
            var matches = attributes!.Length == 0;
            foreach (var attribute in attributes!)
                if (property.Attributes.Contains(attribute))
                {
                    matches = true;
                    break;
                }

            if (matches)
                result.Add(property);
        }

        return new PropertyDescriptorCollection(result.ToArray());
    }
}
