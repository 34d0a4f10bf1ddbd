#region Using directives
using System;

#endregion Using directives

namespace WelriTia.Utility
{
    public static class String_Extention
    {
        public static string Substring(this string str, string startTag, string endTag)
        {
            return Substring(str, startTag, endTag, StringComparison.OrdinalIgnoreCase);
        }
        public static string Substring(this string str, string startTag, string endTag, StringComparison comparison)
        {
            int index1 = str.IndexOf(startTag, comparison);
            int index2 = index1 + startTag.Length;
            if (index2 < startTag.Length) // negative check
            {
                return null;
            }
            int index3 = str.IndexOf(endTag, index2, comparison);
            if ((index3 < 0) || (index3 < index2)) // negative check
            {
                return null;
            }
            return str.Substring(index2, index3 - index2);
        }


        public static string Substring(this string str, string startTag, string endTag, int startIndex)
        {
            return Substring(str, startTag, endTag, startIndex, StringComparison.OrdinalIgnoreCase);
        }

        public static string Substring(this string str, string startTag, string endTag, int startIndex, StringComparison comparison)
        {
            if (startIndex < 0) return null;
            int index1 = str.IndexOf(startTag, startIndex, comparison);
            int index2 = index1 + startTag.Length;
            if (index1 < 0) // negative check
            {
                return null;
            }
            int index3 = str.IndexOf(endTag, index2, comparison);
            if ((index3 < 0) || (index3 < index2)) // negative check
            {
                return null;
            }
            return str.Substring(index2, index3 - index2);
        }
    }
}
