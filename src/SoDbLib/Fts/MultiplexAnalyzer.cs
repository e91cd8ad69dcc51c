/*
 * Tokenizes text for the Lucene index. Reset reads the whole input and splits it with the Runs
 * regex. Chinese runs are segmented by the shared jieba segmenter, and each other run becomes a
 * single token. IncrementToken then emits the tokens one by one, lower-cased, with their offsets
 * corrected. End reports the text's length as the final offset. Characters outside both regex
 * alternatives, such as spaces and punctuation, produce no token.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JiebaNet.Segmenter;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.TokenAttributes;

namespace SoDbLib.Fts
{
    /// <summary>
    /// Splits Chinese text into words with jieba, and keeps the words of other scripts whole. Only
    /// tokens holding a letter or a digit are kept, lower-cased.
    /// </summary>
    internal class MultiplexAnalyzer : Analyzer
    {
        /// <summary>
        /// One segmenter serves every tokenizer, which is why Reset locks on it.
        /// </summary>
        private static readonly JiebaSegmenter Segmenter = new JiebaSegmenter();
        /// <summary>
        /// A run of Chinese characters, or a run of other letters, marks and digits.
        /// </summary>
        private static readonly Regex Runs = new Regex(@"(\p{IsCJKUnifiedIdeographs}+)|[\p{L}\p{M}\p{N}-[\p{IsCJKUnifiedIdeographs}]]+");

        protected override TokenStreamComponents CreateComponents(string fieldName, TextReader reader)
        {
            return new TokenStreamComponents(new MultiplexTokenizer(reader));
        }

        /// <summary>
        /// Lucene calls Reset before the first IncrementToken and End after the last, so _tokens is
        /// built in Reset.
        /// </summary>
        private sealed class MultiplexTokenizer : Tokenizer
        {
            private readonly ICharTermAttribute _term;
            private readonly IOffsetAttribute _offset;
            /// <summary>
            /// The whole token list for the current input, with offsets relative to the text read
            /// in Reset.
            /// </summary>
            private JiebaNet.Segmenter.Token[] _tokens;
            private int _next;
            private int _end;

            internal MultiplexTokenizer(TextReader reader) : base(reader)
            {
                _term = AddAttribute<ICharTermAttribute>();
                _offset = AddAttribute<IOffsetAttribute>();
            }

            public override bool IncrementToken()
            {
                ClearAttributes();
                // Returns false once every token has been emitted.
                if (_next >= _tokens.Length) return false;
                var token = _tokens[_next++];
                _term.SetEmpty().Append(token.Word.ToLowerInvariant());
                // CorrectOffset maps positions in the text read to positions in the original
                // input.
                _offset.SetOffset(CorrectOffset(token.StartIndex), CorrectOffset(token.EndIndex));
                return true;
            }

            public override void Reset()
            {
                base.Reset();
                // The whole input is read into memory at once.
                var text = m_input.ReadToEnd();
                // Kept so End can report where the input ended.
                _end = CorrectOffset(text.Length);
                lock (Segmenter)
                {
                    // jieba's offsets are relative to the run, so the run's index is added. For
                    // example, in "abc中文" the token "中文" at 0–2 becomes 3–5, while "abc" stays one
                    // token at 0–3.
                    _tokens = Runs.Matches(text).Cast<Match>().SelectMany(m => m.Groups[1].Success
                        ? Segmenter.Tokenize(m.Value).Select(t => new JiebaNet.Segmenter.Token(t.Word, m.Index + t.StartIndex, m.Index + t.EndIndex))
                        : new[] { new JiebaNet.Segmenter.Token(m.Value, m.Index, m.Index + m.Length) }).ToArray();
                }
                // Restarts emission, so the tokenizer can be reused for a new input.
                _next = 0;
            }

            public override void End()
            {
                base.End();
                _offset.SetOffset(_end, _end);
            }
        }
    }
}
