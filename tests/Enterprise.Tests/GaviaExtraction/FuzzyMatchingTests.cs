/*
 * Tests the Gavia matching classes: a dictionary of two city phrases searched exactly, fuzzily and
 * with or without case, the same dictionary after a save and load, and a two-column record
 * database queried on its name column. Each search is reduced to the ID of its most similar
 * result, or to null or -1 when nothing comes back.
 */
using System.IO;
using System.Linq;
using Alnonex.Gavia.Matching;
using Xunit;
using Record = Alnonex.Gavia.Matching.Record;

namespace Enterprise.Tests.GaviaExtraction
{
    public class FuzzyMatchingTests
    {
        private static PhraseDictionary Cities()
        {
            var dictionary = new PhraseDictionary();
            // Phrases are word arrays tied to an external ID; this one has two words.
            dictionary.AddPhrase(new[] { "Frankfurt", "Oder" }, "FFO");
            dictionary.AddPhrase(new[] { "Berlin" }, "BER");
            return dictionary;
        }

        private static string Find(PhraseDictionary dictionary, params string[] sentence)
        {
            var items = dictionary.SearchPhrase(sentence).ResultItems;
            // An empty result gives null, which the rows use for no match; on equal similarity the
            // first returned item wins because OrderByDescending keeps the original order.
            return items.Count == 0 ? null : items.OrderByDescending(i => i.Similarity).First().ExternalPhraseID;
        }

        /// <summary>
        /// The first row finds a phrase inside a longer sentence, and the extra word does not stop
        /// the match.
        /// </summary>
        [Theory]
        [InlineData(false, false, new[] { "Frankfurt", "Oder", "Bahnhof" }, "FFO")]
        [InlineData(false, false, new[] { "Frankfurr", "Oder" }, null)]  // misspelt: exact search misses it
        [InlineData(true, false, new[] { "Frankfurr", "Oder" }, "FFO")]   // fuzzy search finds it
        [InlineData(true, false, new[] { "Hamburg" }, null)]
        [InlineData(false, false, new[] { "BERLIN" }, "BER")]            // all capitals match any case
        [InlineData(false, false, new[] { "berlin" }, null)]             // otherwise the case is kept by default
        [InlineData(false, true, new[] { "berlin" }, "BER")]
        public void PhraseDictionary_ExactFuzzyAndCase(bool fuzzy, bool ignoreCase, string[] sentence, string expected)
        {
            // Each row gets a new dictionary and sets both options, so no setting carries over
            // between rows.
            var dictionary = Cities();
            dictionary.SetFuzzyMatching(fuzzy);
            dictionary.SetIgnoreCase(ignoreCase);
            Assert.Equal(expected, Find(dictionary, sentence));
        }

        [Fact]
        public void PhraseDictionary_SavedAndLoaded_FindsTheSamePhrases()
        {
            var stream = new MemoryStream();
            Cities().Save(stream);
            var loaded = new PhraseDictionary(new MemoryStream(stream.ToArray()));
            // Fuzzy matching is switched on after loading so the misspelt search can succeed on
            // the loaded phrases.
            loaded.SetFuzzyMatching(true);
            Assert.Equal(2, loaded.GetPhraseCount());
            Assert.Equal("FFO", Find(loaded, "Frankfurr", "Oder"));
        }

        /// <summary>
        /// "Berlln" is close enough to "Berlin" at a threshold of 0.8 but not at 0.95; "Munich"
        /// matches nothing.
        /// </summary>
        [Theory]
        [InlineData("Berlln", 0.8, 42)]
        [InlineData("Berlln", 0.95, -1)]  // below the column threshold
        [InlineData("Munich", 0.8, -1)]
        public void FuzzyDatabase_MatchesRecordsColumnByColumn(string city, double threshold, int expectedRecord)
        {
            var database = new FuzzyDatabase(2);
            database.SetFuzzyMatching(true);
            foreach (var (zip, name, id) in new[] { ("10115", "Berlin", 42), ("15230", "Frankfurt Oder", 7) })
            {
                var record = new Record();
                // Every record gets column 0 for the postcode and column 1 for the city name, and
                // its ID is given separately when it is added.
                record.AddColumn(new RecordColumn(0, zip, true));
                record.AddColumn(new RecordColumn(1, name, true));
                database.AddRecord(record, id);
            }
            // Compressed after all records are added and before any query.
            database.Compress();

            var query = new QueryRecord();
            // Only column 1 is queried, and the threshold is set on that column alone.
            query.AddColumn(new QueryColumn(1, city, true) { FuzzyMatchingThreshold = threshold });
            var best = database.MatchRecord(query).ResultItems.OrderByDescending(r => r.Similarity).FirstOrDefault();
            // -1 stands for no result, since the record IDs here are 42 and 7.
            Assert.Equal(expectedRecord, best == null ? -1 : best.ExternalRecordID);
        }
    }
}
