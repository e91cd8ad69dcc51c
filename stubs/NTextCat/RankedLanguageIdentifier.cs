// Stand-in for NTextCat: ranks languages by the out-of-place distance between the n-gram profile of
// a text and the profiles built, at load, from the sample texts of a profile file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace NTextCat
{
    public class LanguageInfo
    {
        internal LanguageInfo(string iso639_3)
        {
            Iso639_3 = iso639_3;
        }

        public string Iso639_3 { get; }
    }

    public class RankedLanguageIdentifierFactory
    {
        /// <summary>
        /// The file holds one &lt;Language iso639_3="..."&gt; element of sample text per language.
        /// </summary>
        public RankedLanguageIdentifier Load(string path)
        {
            var languages = XDocument.Load(path).Root.Elements("Language")
                .Select(e => Tuple.Create(new LanguageInfo((string)e.Attribute("iso639_3")), RankedLanguageIdentifier.Profile(e.Value)))
                .ToList();
            return new RankedLanguageIdentifier(languages);
        }
    }

    public class RankedLanguageIdentifier
    {
        private const int ProfileSize = 400;
        private readonly List<Tuple<LanguageInfo, Dictionary<string, int>>> _languages;

        internal RankedLanguageIdentifier(List<Tuple<LanguageInfo, Dictionary<string, int>>> languages)
        {
            _languages = languages;
        }

        /// <summary>
        /// Closest language first; the second item is the distance. None when the text shares no
        /// n-gram with any sample.
        /// </summary>
        public IEnumerable<Tuple<LanguageInfo, double>> Identify(string text)
        {
            var profile = Profile(text);
            if (!_languages.Any(l => profile.Keys.Any(l.Item2.ContainsKey)))
                return Enumerable.Empty<Tuple<LanguageInfo, double>>();
            return _languages
                .Select(l => Tuple.Create(l.Item1, (double)profile.Sum(g => l.Item2.TryGetValue(g.Key, out var rank) ? Math.Abs(rank - g.Value) : ProfileSize)))
                .OrderBy(t => t.Item2)
                .ToList();
        }

        /// <summary>
        /// Ranks the 1- to 5-grams of the words, each word padded with '_', by frequency.
        /// </summary>
        internal static Dictionary<string, int> Profile(string text)
        {
            var counts = new Dictionary<string, int>();
            foreach (Match word in Regex.Matches(text.ToLowerInvariant(), @"[^\s\d\p{P}]+"))
            {
                var padded = "_" + word.Value + "_";
                for (var n = 1; n <= 5; n++)
                {
                    for (var i = 0; i + n <= padded.Length; i++)
                    {
                        var gram = padded.Substring(i, n);
                        if (gram == "_") continue;
                        counts.TryGetValue(gram, out var c);
                        counts[gram] = c + 1;
                    }
                }
            }
            return counts.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal).Take(ProfileSize)
                .Select((p, i) => new KeyValuePair<string, int>(p.Key, i)).ToDictionary(p => p.Key, p => p.Value);
        }
    }
}
