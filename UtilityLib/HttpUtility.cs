namespace WelriTia.Utility
{
    /// <summary>
    /// Url encoding of query string values
    /// </summary>
    public static class HttpUtility
    {
        /// <summary>
        /// Both methods forward to System.Net.HttpUtility unchanged, so its encoding rules apply
        /// here.
        /// </summary>
        public static string UrlEncode(string url)
        {
            return System.Net.HttpUtility.UrlEncode(url);
        }

        public static string UrlDecode(string url)
        {
            return System.Net.HttpUtility.UrlDecode(url);
        }
    }
}
