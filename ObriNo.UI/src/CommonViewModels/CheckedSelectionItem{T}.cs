namespace ObriNo.UI.CommonViewModels
{
    /// <summary>
    /// A <see cref="CheckedSelectionItem"/> that wraps a value so that it may be bound as the source of a selection UI component.
    /// </summary>
    // ReSharper disable once ClassNeverInstantiated.Global
    public class CheckedSelectionItem<T> : CheckedSelectionItem
    {
        /// <summary>
        /// The wrapped value; it is settable so it can be filled in by an object initialiser.
        /// </summary>
        public T Item { get; set; }
    }
}
