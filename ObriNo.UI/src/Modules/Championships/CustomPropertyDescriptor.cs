/*
 * Exposes one named column whose value is read and written through delegates rather than
 * reflection, so that a grid building columns from PropertyDescriptors (such as the ITypedList of
 * DynamicItemCollection) can show values computed per row. Reset and serialization are always
 * declined. The component and value are cast to the generic types, so a mismatched type throws an
 * InvalidCastException.
 */
using System;
using System.ComponentModel;

namespace ObriNo.UI.Modules.Championships
{
    /// <summary>
    /// A column of a row type read and written through the given functions rather than a
    /// property of the type.
    /// </summary>
    public class CustomPropertyDescriptor<TComponent, TValue> : PropertyDescriptor
    {
        private readonly Func<TComponent, TValue> _getter;
        private readonly Action<TComponent, TValue> _setter;
        private readonly bool _readOnly;

        public CustomPropertyDescriptor(string name, Func<TComponent, TValue> getter, Action<TComponent, TValue> setter, bool readOnly = false)
            : base(name, null)
        {
            _getter = getter;
            _setter = setter;
            _readOnly = readOnly;
        }

        public override Type ComponentType => typeof(TComponent);

        public override bool IsReadOnly => _readOnly;

        public override Type PropertyType => typeof(TValue);

        public override bool CanResetValue(object component)
        {
            return false;
        }

        public override object GetValue(object component)
        {
            return _getter((TComponent)component);
        }

        public override void ResetValue(object component)
        {
        }

        public override void SetValue(object component, object value)
        {
            // A read-only column drops the write silently instead of throwing, and no ValueChanged
            // is raised.
            if (_readOnly)
            {
                return;
            }

            _setter((TComponent)component, (TValue)value);
            // Raised after the setter runs, so listeners that read the value back get the new one.
            OnValueChanged(component, EventArgs.Empty);
        }

        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }
    }
}
