using System.Collections.Generic;

namespace JiebaNet.Segmenter.FinalSeg
{
    /// <summary>
    /// A segementation algorithm related to the Viterbi algorithm
    /// </summary>
    public interface IFinalSeg
    {
        /// <summary>
        /// The main processing function of this algorithm
        /// </summary>
        /// <param name="sentence">input string</param>
        /// <returns>array of tokens with no meaning labels</returns>
        IEnumerable<string> Cut(string sentence);
    }
}
