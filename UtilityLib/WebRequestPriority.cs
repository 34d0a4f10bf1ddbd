namespace WelriTia.Utility
{
    /// <summary>
    /// Priority of a web request: a higher value is a higher priority.
    /// </summary>
    public enum WebRequestPriority
    {
        /// <summary>
        /// The manager compares these values, so keep them ordered from lowest to highest.
        /// </summary>
        ImageDownloadPriority,
        High,
        Highest
    }
}
