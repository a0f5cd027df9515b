using System.ComponentModel;
using System.Reflection;

namespace ObriNo.UI.Infrastructure.BindingAdapters
{
    /// <summary>
    /// Wraps an instance so that bindings to the adapter read and write the wrapped instance's
    /// properties; the type description provider supplies those properties for every subclass.
    /// </summary>
    [TypeDescriptionProvider(typeof(EditableTypeDescriptionProvider))]
    public abstract class EditableAdapter<T> : IEditable
    {
        protected EditableAdapter(T instance)
        {
            Instance = instance;
        }

        public T Instance { get; }

        object IEditable.WrappedInstance => Instance;

        public object ReadProperty(PropertyInfo property)
        {
            return property.GetValue(Instance);
        }

        public void WriteProperty(PropertyInfo property, object value)
        {
            property.SetValue(Instance, value);
        }
    }
}
