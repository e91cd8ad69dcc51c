namespace EpubSharp.Format
{
    /// <summary>
    /// Enum holding supported Epub versions
    /// </summary>
    public enum EpubVersion
    {
        /// <summary>
        /// Open eBook 2.0, DTBook 2005-3 or Daisy 2.02
        /// </summary>
        Epub2 = 2,

        /// <summary>
        /// EPUB 3.1
        /// </summary>
        Epub3 = 3,
    }
}
