/*
 * Hands out one cached EditableTypeDescriptor per requested type, so the costly scan of a type's
 * base chain and metadata runs at most once per type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace ObriNo.UI.Infrastructure.BindingAdapters;

[SuppressMessage("ReSharper", "ArgumentsStyleNamedExpression")]
public sealed class EditableTypeDescriptionProvider : TypeDescriptionProvider
{
    /// <summary>
    /// Shared by every provider instance, because the field is static. The key is the type that was
    /// asked about, and the value is its descriptor, which is reused for all later requests.
    /// </summary>
    private static readonly Dictionary<Type, EditableTypeDescriptor> _alreadyCreated = new();

    private readonly object _alreadyCreatedLock = new();

    public override object? CreateInstance(IServiceProvider? provider, Type objectType, Type[] argTypes, object?[] args)
    {
        return base.CreateInstance(provider, objectType, argTypes, args);
    }

    public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object? instance)
    {
        lock (_alreadyCreatedLock)
        {
            // The check and the insert run under the same lock, so two threads asking for a new
            // type do not both add it.
            if (!_alreadyCreated.ContainsKey(objectType))
                _alreadyCreated.Add(objectType, new EditableTypeDescriptor(objectType));

            return _alreadyCreated[objectType];
        }
    }
}
