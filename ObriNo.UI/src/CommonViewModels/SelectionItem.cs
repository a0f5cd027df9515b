namespace ObriNo.UI.CommonViewModels
{
    /// <summary>
    /// A <see cref="SelectionItem"/> that wraps a value so that it may be bound as the source of a selection UI component.
    /// </summary>
    // ReSharper disable once ClassNeverInstantiated.Global
    public class SelectionItem<T> : SelectionItem
    {
        public T Item { get; set; }
    }

    /// <summary>
    /// A wrapper class to allow a value type to be bound as the source of a selection UI component.
    /// </summary>
    /// <remarks>NOTE: I was surprised to find that XAML bindings do not work with implicit operators, so the wrapper needs to be concrete (It's also one of these days when I'm caught within the .NET limitations, so I was entirely probably missing something).</remarks>
    public class SelectionItem
    {
        public int Id { get; set; }

        public string Name { get; set; }
        public string Code { get; set; }

        /// <summary>
        /// Returning Name lets a control with no DisplayMemberPath or template show the item by its
        /// name, which is null when Name is unset.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
