namespace ObriNo.Core.Infrastructure
{
    /// <summary>
    /// Builds resolution parameters: With.Item(42) hands 42 to the constructor parameter of its
    /// type.
    /// </summary>
    public static class With
    {
        public static ExplicitConstructorArgument<T> Item<T>(T value)
        {
            return new ExplicitConstructorArgument<T>(value);
        }
    }
}
