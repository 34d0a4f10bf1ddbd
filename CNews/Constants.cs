/*
 * Gathers the relative folder and file names used for local storage as string constants, so each
 * path is spelled in one place.
 */
namespace CNews
{
    public class Constants
    {
        #region All file and folder names

        public const string Path_ArticleStorage = "LocalStorage";
        /// <summary>
        /// This folder is nested under Path_ArticleStorage, so renaming that folder means changing
        /// this value too.
        /// </summary>
        public const string Path_ArticleImageStorage = "LocalStorage/images";
        public const string File_StoredArticleDictionary = "storedArticleList.xml";

        public const string Path_ImageCache = "temp/ImageCache";


        public const string FileName_FavoriateBoards = "favoriateboard.xml";
        public const string FileName_FavoriateArticles = "favoriatearticle.xml";
        public const string FileName_HistoricalArticles = "historicalarticle.xml";
        #endregion
    }
}
