using System.Collections.Generic;
using System.ComponentModel;

namespace ObriNo.UI.Infrastructure.BindingAdapters.Metadata;

/// <summary>
/// The property descriptors built once for an editable type.
/// </summary>
internal sealed class TypeMetaData
{
    public TypeMetaData(List<PropertyDescriptor> propertyDescriptors)
    {
        PropertyDescriptors = propertyDescriptors;
    }

    public List<PropertyDescriptor> PropertyDescriptors { get; }
}
