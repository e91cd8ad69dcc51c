namespace JiebaNet.Segmenter
{
    /// <summary>
    /// Enum class for `tokenize`, for identifying which mode is used.
    /// </summary>
    public enum TokenizerMode
    {
        /// <summary>
        /// First member, so an unset TokenizerMode value is Default.
        /// </summary>
        Default,
        Search,
    }
}
