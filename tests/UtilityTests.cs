/*
 * Checks the helpers that the features depend on: resolving relative links against a page address,
 * adding cache-busting query values to urls, reading image extensions from a url path, hashing a
 * url into a file name, cleaning a directory by file count, and the tag-delimited Substring
 * extension. Each fact calls the static helpers directly. Only the cleanup fact touches disk, and
 * it first empties its own folder.
 */
using System.IO;
using WelriTia.Utility;
using Xunit;

namespace CNews.Tests
{
    /// <summary>The rules of Utilities and String_Extention that the features rest on.</summary>
    public class UtilityTests
    {
        [Fact]
        public void Urls_RelativeLinksBecomeAbsolute_UniqueUrlsDiffer()
        {
            // The page's query is dropped when a link is applied, so "./2.html" resolves in the
            // same folder and "../../pic" climbs two levels to the site root, while an absolute
            // link comes back unchanged.
            const string page = "http://www.6park.com/news/messages/1.html?x=1";
            Assert.Equal("http://www.6park.com/news/messages/2.html", Utilities.ApplyRelativeurl(page, "./2.html"));
            Assert.Equal("http://www.6park.com/pic/a.png", Utilities.ApplyRelativeurl(page, "../../pic/a.png"));
            Assert.Equal("http://img.example/b.gif", Utilities.ApplyRelativeurl(page, "http://img.example/b.gif"));

            // Two calls on the same address must give different urls, and a url that already has a
            // query gets "&unique=" appended rather than a second "?".
            string first = Utilities.UniqueUrl("http://www.6park.com");
            Assert.StartsWith("http://www.6park.com?unique=", first);
            Assert.NotEqual(first, Utilities.UniqueUrl("http://www.6park.com"));
            Assert.StartsWith("http://www.6park.com/?a=1&unique=", Utilities.UniqueUrl("http://www.6park.com/?a=1"));
        }

        [Fact]
        public void ImageFileExtension_ComesFromThePath_OrIsNull()
        {
            // Only the path is read and its extension is lowered, so ".GIF" becomes ".gif" and the
            // ".png" in the query is ignored; a script path or a string that is not a url gives
            // null.
            Assert.Equal(".gif", Utilities.GetImageFileExtension("http://a.example/x/Chart.GIF?size=2.png"));
            Assert.Null(Utilities.GetImageFileExtension("http://a.example/image.php?id=3.jpg"));
            Assert.Null(Utilities.GetImageFileExtension("not a url"));
        }

        [Fact]
        public void HashString_IsTheSameForTheSameUrl_AndFitsAFileName()
        {
            string hash = Utilities.GetSHAHashString("http://www.6park.com/pic/a.png");

            Assert.Equal(hash, Utilities.GetSHAHashString("http://www.6park.com/pic/a.png"));
            Assert.NotEqual(hash, Utilities.GetSHAHashString("http://www.6park.com/pic/b.png"));
            // Forty lowercase hex digits hold 160 bits, the size of a SHA-1 digest, and use no
            // character that a file name rejects.
            Assert.Matches("^[0-9a-f]{40}$", hash);
        }

        [Fact]
        public void CleanDirectory_EmptiesTheFolderOnlyPastItsLimit()
        {
            const string folder = "temp/CleanTest";
            // Limit 0 clears files left by an earlier run, so the checks below start from exactly
            // three files.
            Utilities.CleanDirectory(folder, 0);
            if (!Utilities.DirectoryExists(folder))
            {
                Utilities.CreateDirectory(folder);
            }
            foreach (string name in new[] { "a.jpg", "b.jpg", "c.gif" })
            {
                using (Stream file = Utilities.OpenFile(folder, name, FileMode.Create, FileAccess.Write))
                {
                    file.WriteByte(1);
                }
            }

            // Three files against a limit of 3 is not past the limit, so nothing is removed; a
            // limit of 2 then removes every file, not just the extra one.
            Utilities.CleanDirectory(folder, 3);
            Assert.True(Utilities.FileExists(folder, "c.gif"));

            Utilities.CleanDirectory(folder, 2);
            Assert.False(Utilities.FileExists(folder, "a.jpg"));
            Assert.False(Utilities.FileExists(folder, "c.gif"));
        }

        [Fact]
        public void Substring_IsNullWhenATagIsMissingOrTheStartIsOutOfRange()
        {
            const string text = "a<b>c</b>d";
            // A missing start tag, a missing end tag, a start index past the tag, a negative start
            // and an ordinal case mismatch all give null, while adjacent tags give an empty string
            // rather than null.
            Assert.Null(text.Substring("<i>", "</b>"));
            Assert.Null(text.Substring("<b>", "</i>"));
            Assert.Null(text.Substring("<b>", "</b>", 5));
            Assert.Null(text.Substring("<b>", "</b>", -1));
            Assert.Null(text.Substring("<B>", "</b>", 0, System.StringComparison.Ordinal));
            Assert.Equal("", "<b></b>".Substring("<b>", "</b>"));
        }
    }
}
