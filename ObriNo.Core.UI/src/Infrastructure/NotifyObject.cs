using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace ObriNo.Core.UI.Infrastructure
{
    /// <summary>
    /// Base of the view models and row items: raises PropertyChanged for a property set through
    /// Set or named to NotifyOfPropertyChange.
    /// </summary>
    public class NotifyObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the value and raises PropertyChanged; an equal value changes nothing and returns
        /// false.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value))
            {
                return false;
            }

            field = value;
            NotifyOfPropertyChange(propertyName);
            return true;
        }

        /// <summary>
        /// As Set, naming the property by a lambda such as () =&gt; Name.
        /// </summary>
        protected bool Set<T>(ref T field, T value, Expression<Func<T>> property)
        {
            return Set(ref field, value, GetPropertyName(property));
        }

        public void NotifyOfPropertyChange([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void NotifyOfPropertyChange<TProperty>(Expression<Func<TProperty>> property)
        {
            NotifyOfPropertyChange(GetPropertyName(property));
        }

        private static string GetPropertyName<TProperty>(Expression<Func<TProperty>> property)
        {
            var member = property.Body as MemberExpression ?? (property.Body as UnaryExpression)?.Operand as MemberExpression;
            return member?.Member.Name;
        }

        /// <summary>
        /// Tells the bindings that every property may have changed.
        /// </summary>
        public void Refresh()
        {
            NotifyOfPropertyChange(string.Empty);
        }
    }
}
