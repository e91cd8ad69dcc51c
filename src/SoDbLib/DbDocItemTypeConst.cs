namespace SoDbLib
{
    /// <summary>
    /// Static list of document type namespaces
    /// </summary>
    internal static class DbDocItemTypeConst
    {
        // Article
        internal const string ART = "aw";

        // Audio
        internal const string ADO = "au";

        // Book
        internal const string BOOK = "bk";
       
        // Book Section item type ("bks" in cb)
        internal const string BKSEC = "bks";

        // Case item type
        internal const string CASE = "cs";

        // Conference paper
        internal const string CONF = "cp";

        // Document
        internal const string DOC = "doc";

        // Film
        internal const string FILM = "film";

        // Hearing item type
        internal const string HEAR = "hear";

        // Journal Article
        internal const string JOUR = "jour";

        // Letter item type ("lt" in cb)
        internal const string LTTR = "lt";

        // Magazine Article
        internal const string MAGA = "mgza";

        // Manuscript item type ("ms" in cb)
        internal const string MANU = "ms";

        // Newspaper Article
        internal const string NEWS = "npa";

        // Patent
        internal const string PTNT = "pt";

        // Podcast
        internal const string PODC = "pc";

        // Presentation item type ("ps" in cb)
        internal const string PRES = "ps";

        // Radio Broadcast ("rb" in cb)
        internal const string RDIO = "rb";

        // Report item type ("rt" in cb)
        internal const string RPRT = "rt";

        // Statute item type ("st" in cb)
        internal const string STAT = "st";

        // Thesis item type ("ts" in cb)
        internal const string THES = "ts";

        // Video Recording ("vd" in cb)
        internal const string VIDO = "vd";
       
        // Generic item type ("gnrc" in cb)
        internal const string GNRC = "gnrc";
    }
}
