#pragma warning disable 1591

namespace EpubSharp.Format
{
    /// <summary>
    /// Represents the nav element type.
    /// </summary>
    public enum NcxPageTargetType
    {
        /// <summary>
        /// Element is of type front.
        /// </summary>
        Front = 1,

        /// <summary>
        /// Element is of type normal.
        /// </summary>
        Normal = 2,

        /// <summary>
        /// Element is of type special.
        /// </summary>
        Special = 3,

        /// <summary>
        /// Element is of type body.
        /// </summary>
        Body = 4,
    }
}

#pragma warning restore 1591
