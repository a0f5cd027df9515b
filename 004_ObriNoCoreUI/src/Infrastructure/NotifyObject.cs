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

        public void NotifyOfPropertyChange([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void NotifyOfPropertyChange<TProperty>(Expression<Func<TProperty>> property)
        {
            var member = property.Body as MemberExpression ?? (property.Body as UnaryExpression)?.Operand as MemberExpression;
            NotifyOfPropertyChange(member?.Member.Name);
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
