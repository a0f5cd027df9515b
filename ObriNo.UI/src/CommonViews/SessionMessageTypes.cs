namespace ObriNo.UI.CommonViews
{
    /// <summary>
    /// How a message shown above a session is marked.
    /// </summary>
    public enum SessionMessageTypes
    {
        Info,
        Warning
    }
}
