namespace SoDbLib.Extractor
{
    public class FileType
    {
        /// <summary>
        /// Header fingerprint.
        /// </summary>
        public byte?[] Header { get; set; }

        /// <summary> 
        /// Amount of bytes that the file header requires to check.
        /// </summary>
        public int HeaderOffset { get; set; }

        /// <summary>
        /// File extension.
        /// </summary>
        public string Extension { get; set; }

        /// <summary>
        /// File mime type.
        /// </summary>
        public string Mime { get; set; }

        /// <summary>
        /// FileType with main information.
        /// </summary>
        public FileType()
        {
        }

        /// <summary>
        /// FileType with all define seed data.
        /// </summary>
        /// <param name="header"></param>
        /// <param name="extension"></param>
        /// <param name="mime"></param>
        public FileType(byte?[] header, string extension, string mime)
        {
            // This constructor always sets the header offset to 0.
            Header = header;
            Extension = extension;
            Mime = mime;
            HeaderOffset = 0;
        }

        /// <summary>
        /// FileType with all define seed data also with different header offset.
        /// </summary>
        /// <param name="header"></param>
        /// <param name="offset"></param>
        /// <param name="extension"></param>
        /// <param name="mime"></param>
        public FileType(byte?[] header, int offset, string extension, string mime)
        {
            Header = null;
            Header = header;
            HeaderOffset = offset;
            Extension = extension;
            Mime = mime;
        }

        /// <summary>
        /// Compare to equality.
        /// </summary>
        /// <param name="other">To compare.</param>
        /// <returns>True or false.</returns>
        public override bool Equals(object other)
        {
            // Null and other types compare unequal.
            if (!(other is FileType))
            {
                return false;
            }

            FileType otherType = (FileType)other;

            // Two types are equal when both extension and MIME match; header and offset are
            // ignored.
            if (Extension == otherType.Extension && Mime == otherType.Mime)
            {
                return true;
            }

            return base.Equals(other);
        }

        /// <summary>
        /// Override original to get hash code.
        /// </summary>
        /// <returns>Hash code.</returns>
        public override int GetHashCode()
        {
            // Built from the same fields as Equals, so equal instances hash alike.
            return (Extension, Mime).GetHashCode();
        }

        /// <summary>
        /// Convert to a file type extension string.
        /// </summary>
        /// <returns>File type extension.</returns>
        public override string ToString()
        {
            // Log messages print a FileType as its extension.
            return Extension;
        }

    }
}
