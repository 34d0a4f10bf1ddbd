/*
 * Extension methods that return the text between the first start tag and the next end tag after
 * it. The search is case-insensitive unless a comparison is given. The result is null when either
 * tag is missing.
 */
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
            // When the start tag is not found, startTagIndex is -1, so textStart is one less than
            // the tag length and the check below returns null.
            int startTagIndex = str.IndexOf(startTag, comparison);
            int textStart = startTagIndex + startTag.Length;
            if (textStart < startTag.Length) // negative check
            {
                return null;
            }
            int endTagIndex = str.IndexOf(endTag, textStart, comparison);
            if ((endTagIndex < 0) || (endTagIndex < textStart)) // negative check
            {
                return null;
            }
            // Example: "a<b>c</b>" with tags "<b>" and "</b>" finds the start at 1, so text starts
            // at 4; the end tag is at 5, which gives "c".
            return str.Substring(textStart, endTagIndex - textStart);
        }


        public static string Substring(this string str, string startTag, string endTag, int startIndex)
        {
            return Substring(str, startTag, endTag, startIndex, StringComparison.OrdinalIgnoreCase);
        }

        public static string Substring(this string str, string startTag, string endTag, int startIndex, StringComparison comparison)
        {
            // A negative start offset returns null rather than throwing.
            if (startIndex < 0) return null;
            // The start tag is looked for only at or after startIndex, so a loop can move
            // startIndex forward to pull out successive tagged values.
            int startTagIndex = str.IndexOf(startTag, startIndex, comparison);
            int textStart = startTagIndex + startTag.Length;
            if (startTagIndex < 0) // negative check
            {
                return null;
            }
            int endTagIndex = str.IndexOf(endTag, textStart, comparison);
            if ((endTagIndex < 0) || (endTagIndex < textStart)) // negative check
            {
                return null;
            }
            return str.Substring(textStart, endTagIndex - textStart);
        }
    }
}
