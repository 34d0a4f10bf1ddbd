namespace WelriTia.Utility
{
    /// <summary>
    /// Called when a web request has completed, failed or not
    /// </summary>
    /// <param name="request"></param>
    public delegate void WebRequestCallback(WebRequestHelper request);
}
