/*
 * Adapts a typed getter delegate to the untyped IDelegatePropertyReader interface, casting the
 * instance before each call.
 */
using System;

namespace ObriNo.UI.Infrastructure.BindingAdapters.Metadata;

internal class DelegatePropertyReader<TInstance, TProperty> : IDelegatePropertyReader
{
    private readonly Func<TInstance, TProperty> _getValueDelegate;

    public DelegatePropertyReader(Func<TInstance, TProperty> getValueDelegate)
    {
        _getValueDelegate = getValueDelegate;
    }

    public object? GetValue(object? instance)
    {
        // An instance of the wrong type fails with an InvalidCastException from this cast.
        return _getValueDelegate((TInstance) instance!);
    }
}
