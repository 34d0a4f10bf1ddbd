#region Using directives
using System;

#endregion Using directives

namespace WelriTia.Utility
{
    /// <summary>
    /// Logging class
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Log a string
        /// </summary>
        /// <param name="message"></param>
        public static void Log(string message)
        {
            // "hh" is a 12-hour clock with no AM/PM marker, so 01:05 can mean morning or
            // afternoon.
            System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString("hh:mm:ss fff ") + message);
        }

        /// <summary>
        /// Log string with format
        /// </summary>
        /// <param name="format"></param>
        /// <param name="arg"></param>
        public static void Log(string format, params Object[] arg)
        {
            // Compiled out with its string.Format unless DEBUG is defined; a malformed format
            // throws FormatException.
            System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString("hh:mm:ss fff ") + string.Format(format, arg));
        }
    }
}
