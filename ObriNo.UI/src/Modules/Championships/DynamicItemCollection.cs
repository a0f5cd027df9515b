using System;
using System.Collections.Generic;
using System.ComponentModel;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Championships
{
    /// <summary>
    /// A collection whose items show the given columns: a grid that generates its columns reads
    /// them from here instead of from the item type.
    /// </summary>
    public class DynamicItemCollection<T> : BindableCollection<T>, ITypedList
    {
        private readonly List<PropertyDescriptor> _columns;

        public DynamicItemCollection(List<PropertyDescriptor> columns)
        {
            _columns = columns;
        }

        public PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors)
        {
            return new PropertyDescriptorCollection(_columns.ToArray());
        }

        public string GetListName(PropertyDescriptor[] listAccessors)
        {
            return typeof(T).Name;
        }
    }
}
