using System;
using System.Collections.Generic;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Represents a text match based on words
    /// </summary>
    public class ContentLocatorMatch : ITextMatch
    {
        /// <summary>
        /// Words that represents the match
        /// </summary>
        public IList<Word> Words { get; set; }

        /// <summary>
        /// Locator type used to find this match
        /// </summary>
        public string LocatorMethod { get; set; }

        /// <summary>
        /// Locator name used to find this match
        /// </summary>
        public string LocatorName { get; set; }

        /// <summary>
        /// Confidence represended as % that 
        /// this match truely is an instance of a locator
        /// </summary>
        public double Confidence { get; set; }

        /// <summary>
        /// Match ignored states if it should be skipped
        /// </summary>
        public bool Ignored { get; set; }

        /// <summary>
        /// External ID used in the underlying match provider
        /// (ie. in DB for a dictionary match it wourd be WordID)
        /// </summary>
        public string ExternalID { get; set; }

        /// <summary>
        /// Name of dictionary if match is a dictionary match
        /// </summary>
        public string DictionaryName { get; set; }

        /// <summary>
        /// Parent match if any
        /// </summary>
        public ITextMatch Parent { get; set; }

        /// <summary>
        /// Chilren if any
        /// </summary>
        public IList<ITextMatch> Children { get; set; }

        /// <summary>
        /// Specifies whether the match can overlap other matches
        /// </summary>
        public bool AllowMatchOverlap { get; set; }

        /// <summary>
        /// If overlaping is not allowed this indicates the priority of the current 
        /// match against other overlap capable matches.
        /// </summary>
        public MatchOverlapPriority MatchOverlapPriority { get; set; }

        /// <summary>
        /// Object initialization.
        /// </summary>
        public ContentLocatorMatch()
        {
            // Words starts as an empty list. Children and Parent stay null until set.
            Words = new List<Word>();
        }

        /// <summary>
        /// Object comparison
        /// </summary>
        /// <param name="obj">object to compare</param>
        /// <returns>true or false</returns>
        public override bool Equals(object obj)
        {
            // Equality uses only LocatorMethod, LocatorName, the word count and the first word,
            // compared with ==. Two matches that differ only in later words are equal.
            ContentLocatorMatch other = obj as ContentLocatorMatch;
            if (other == null)
            {
                return false;
            }

            // A match with no words is never equal to anything, not even to itself.
            if (this.LocatorMethod == other.LocatorMethod && 
                this.LocatorName == other.LocatorName &&
                this.Words.Count == other.Words.Count &&
                this.Words.Count > 0 && this.Words[0] == other.Words[0])
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Method for hash generation.
        /// </summary>
        /// <returns>hash</returns>
        public override int GetHashCode()
        {
            // Disjoint set is compared using index therefore
            // hash will use it as well
            return base.GetHashCode();
        }
    }
}
