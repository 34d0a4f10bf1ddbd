// Replaces GBKEncoding (GBKEncoder.Read), which no registry serves: the phone has no GBK, .NET here
// has code page 936 once its code pages are registered.
using System.Text;

namespace GBKEncoding
{
    public static class GBKEncoder
    {
        static GBKEncoder()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>Decodes count GBK bytes from index.</summary>
        public static string Read(byte[] bytes, int index, int count)
        {
            return Encoding.GetEncoding(936).GetString(bytes, index, count);
        }
    }
}
