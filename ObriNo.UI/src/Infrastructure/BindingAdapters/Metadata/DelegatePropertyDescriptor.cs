/*
 * Implements a PropertyDescriptor whose reads and writes go to the supplied callbacks instead of
 * reflection. Whether the property is read-only depends only on whether a setter callback was
 * given. Reset and serialization are always reported as unavailable.
 */
using System;
using System.ComponentModel;

namespace ObriNo.UI.Infrastructure.BindingAdapters.Metadata;

internal class DelegatePropertyDescriptor : PropertyDescriptor
{
    private readonly Type _componentType;
    private readonly Func<object?, object?> _getValueCallback;
    private readonly Type _propertyType;
    private readonly Action<object?, object?>? _setValueCallback;

    public DelegatePropertyDescriptor(string propertyName, Type componentType, Type propertyType, Func<object?, object?> getValueCallback, Action<object?, object?>? setValueCallback)
        : base(propertyName, null)
    {
        _getValueCallback = getValueCallback;
        _setValueCallback = setValueCallback;
        _componentType = componentType;
        _propertyType = propertyType;
    }

    public override bool CanResetValue(object? component)
    {
        return false;
    }

    public override Type ComponentType => _componentType;

    public override object? GetValue(object? component)
    {
        return _getValueCallback(component);
    }

    /// <summary>
    /// A null setter callback is the only thing that makes the property read-only. The property
    /// type and attributes play no part.
    /// </summary>
    public override bool IsReadOnly => _setValueCallback == null;

    public override Type PropertyType => _propertyType;

    public override void ResetValue(object? component)
    {
    }

    /// <summary>
    /// When there is no setter callback, the call throws InvalidOperationException instead of being
    /// ignored. Callers should check IsReadOnly first.
    /// </summary>
    public override void SetValue(object? component, object? value)
    {
        if (_setValueCallback != null)
        {
            _setValueCallback(component, value);
            return;
        }

        throw new InvalidOperationException();
    }

    /// <summary>
    /// Returns false for every component, so designers and serializers always treat the value as
    /// not needing to be persisted.
    /// </summary>
    public override bool ShouldSerializeValue(object? component)
    {
        return false;
    }
}
