namespace JiebaNet.Segmenter.Common
{
    /// <summary>
    /// Word set with a frequency per word; Count counts distinct words, while TotalFrequency sums
    /// their frequencies.
    /// </summary>
    public interface ITrie
    {
        /// <summary>
        /// Number of words in trie.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Total frequency of all words.
        /// </summary>
        int TotalFrequency { get; }

        bool Contains(string word);

        /// <summary>
        /// Returns frequency of the given word, or 0 if the word is not in trie.
        /// </summary>
        /// <param name="word"></param>
        /// <returns></returns>
        int Frequency(string word);

        /// <summary>
        /// Inserts a word with its frequency, and returns the updated frequency.
        /// </summary>
        /// <param name="word"></param>
        /// <param name="freq"></param>
        int Insert(string word, int freq = 1);
    }
}
