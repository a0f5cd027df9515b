/*
 * Adapts a typed setter delegate to the untyped IDelegatePropertyWriter interface by casting both
 * the instance and the value.
 */
using System;

namespace ObriNo.UI.Infrastructure.BindingAdapters.Metadata;

internal sealed class DelegatePropertyWriter<TInstance, TProperty> : IDelegatePropertyWriter
{
    private readonly Action<TInstance, TProperty> _setValueDelegate;

    public DelegatePropertyWriter(Action<TInstance, TProperty> setValueDelegate)
    {
        _setValueDelegate = setValueDelegate;
    }

    public void SetValue(object? instance, object? value)
    {
        // With a value type TProperty, a null value throws on the unboxing cast.
        _setValueDelegate((TInstance) instance!, (TProperty)value!);
    }
}
