#pragma warning disable 1591

namespace EpubSharp
{
    /// <summary>
    /// The supported image formats for image resources.
    /// </summary>
    public enum ImageFormat
    {
        /// <summary>
        /// Graphics Interchange Format.
        /// </summary>
        Gif,

        /// <summary>
        /// Portable Network Graphics.
        /// </summary>
        Png,

        /// <summary>
        /// JPEG.
        /// </summary>
        Jpeg,

        /// <summary>
        /// Scalable Vector Graphics.
        /// </summary>
        Svg,
    }
}

#pragma warning restore 1591
