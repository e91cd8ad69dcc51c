using System.Collections.Generic;

namespace JiebaNet.Segmenter.Spelling
{
    /// <summary>
    /// A spell checker related to Peter Norvig's idea of "How to Write a Spelling Corrector".
    /// http://norvig.com/spell-correct.html
    /// </summary>
    public interface ISpellChecker
    {
        /// <summary>
        /// Suggests words that are close to the input word.
        /// </summary>
        /// <param name="word">Input word for which we want to get spell suggestions.</param>
        /// <returns></returns>
        IEnumerable<string> Suggests(string word);
    }
}
