/*
 * Writes an untyped value onto an instance passed as object.
 */
namespace ObriNo.UI.Infrastructure.BindingAdapters.Metadata
{
    internal interface IDelegatePropertyWriter
    {
        void SetValue(object instance, object value);
    }
}
