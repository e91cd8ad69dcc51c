namespace EpubSharp.Format
{
    /// <summary>
    /// Enumeration that represents the content type of the epub.
    /// </summary>
    public enum EpubContentType
    {
        /// <summary>
        /// http://www.idpf.org/2007/opf/OPF_2.0_final_spec.html#Section2.5
        /// </summary>
        Xhtml11 = 1,

        /// <summary>
        /// Digital Talking Book.
        /// </summary>
        Dtbook = 2,

        /// <summary>
        /// Navigation Control file for XML.
        /// </summary>
        DtbookNcx = 3,

        /// <summary>
        /// http://www.idpf.org/2007/opf/OPF_2.0_final_spec.html#Section2.5
        /// </summary>
        Oeb1Document = 4,

        /// <summary>
        /// http://www.idpf.org/2007/opf/OPF_2.0_final_spec.html#Section2.5
        /// </summary>
        Xml = 5,

        /// <summary>
        /// http://www.idpf.org/2007/opf/OPF_2.0_final_spec.html#Section2.5
        /// </summary>
        Css = 6,

        /// <summary>
        /// http://www.idpf.org/2007/opf/OPF_2.0_final_spec.html#Section2.5
        /// </summary>
        Oeb1Css = 7,

        /// <summary>
        /// The standard for the image/gif MIME media type is the "Graphics Interchange Format".
        /// </summary>
        ImageGif = 8,

        /// <summary>
        /// The standard for the image/jpeg MIME media type is the "ISO JPEG standard".
        /// </summary>
        ImageJpeg = 9,

        /// <summary>
        /// http://www.idpf.org/2007/opf/OPF_2.0_final_spec.html#Section2.5
        /// </summary>
        ImagePng = 10,

        /// <summary>
        /// http://www.idpf.org/2007/opf/OPF_2.0_final_spec.html#Section2.5
        /// </summary>
        ImageSvg = 11,

        /// <summary>
        /// The standard for the font/truetype MIME media type is the "true type font"
        /// </summary>
        FontTruetype = 12,

        /// <summary>
        /// The standard for the font/opentype MIME media type is the "open type font".
        /// </summary>
        FontOpentype = 13,

        /// <summary>
        /// Not a standard content type of the epub built in the OPF package.
        /// </summary>
        /// <remarks>Could be another image type sch as .webp, some video or an audio.</remarks>
        Other = 14,
    }
}
