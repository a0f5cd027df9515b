/*
 * Reads a value, untyped, from any instance passed as object.
 */
namespace ObriNo.UI.Infrastructure.BindingAdapters.Metadata
{
    internal interface IDelegatePropertyReader
    {
        object GetValue(object instance);
    }
}
