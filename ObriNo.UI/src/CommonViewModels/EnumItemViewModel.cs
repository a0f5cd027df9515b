using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Extensions;

namespace ObriNo.UI.CommonViewModels
{
    /// <summary>
    /// A wrapper class to allow a value type to be bound as the source of a selection UI component.
    /// </summary>
    public static class EnumItemViewModel
    {
        /// <summary>
        /// Lets the type argument be inferred from the value, so callers need not name T.
        /// </summary>
        public static EnumItemViewModel<T> Create<T>(T item)
        {
            return new EnumItemViewModel<T>(item);
        }

        /// <summary>
        /// One item for each value of the enum, in declaration order.
        /// </summary>
        public static List<EnumItemViewModel<T>> All<T>() where T : Enum
        {
            return Enum.GetValues(typeof(T)).Cast<T>().Select(x => Create(x)).ToList();
        }
    }
    /// <summary>
    /// A wrapper class to allow a value type to be bound as the source of a selection UI component
    /// </summary>
    /// <remarks>NOTE: I was surprised to find that XAML bindings do not work with implicit operators, so the wrapper needs to be concrete (It's also one of these days when I'm caught within the .NET limitations, so I was entirely probably missing something).</remarks>
    public class EnumItemViewModel<T>
    {
        public EnumItemViewModel(T item)
        {
            Item = item;
        }

        public T Item { get; }

        /// <summary>
        /// The display text comes from the Description extension on the wrapped value and is worked
        /// out again on every read.
        /// </summary>
        public string Name => Item.Description();

        public static EnumItemViewModel<T> Create(T item)
        {
            return new EnumItemViewModel<T>(item);
        }
    }

}
