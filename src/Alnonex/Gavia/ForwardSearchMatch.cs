using System;
using System.Collections.Generic;

namespace Alnonex.Gavia
{
    /// <summary>
    /// A match implementation that contains words ( items of the document text collection ).
    /// </summary>
    public class ForwardSearchMatch : ITextMatch
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Alnonex.Gavia.ForwardSearchMatch"/> class.
        /// </summary>
        public ForwardSearchMatch()
        {
            // Both lists start empty, so Words.Count and Keywords can be used without null checks
            // unless a caller replaces them.
            this.Words = new List<Word>();
            this.Keywords = new List<TextItem>();
        }

        /// <summary>
        /// Gets the words which compose the match.
        /// </summary>
        public IList<Word> Words { get; set; }

        /// <summary>
        /// Gets the keywords which trigger the match.
        /// </summary>
        public IList<TextItem> Keywords { get; set; }

        /// <summary>
        /// Gets the role schema.
        /// </summary>
        public string RoleSchema { get; set; }

        /// <summary>
        /// Gets the role.
        /// </summary>
        public string Role { get; set; }

        /// <summary>
        /// Gets the role match.
        /// </summary>
        public EntityRoleMatch RoleMatch { get; set; }

        /// <summary>
        /// Gets the entity type.
        /// </summary>
        public string EntityType { get; set; }

        /// <summary>
        /// Gets the confidence.
        /// </summary>
        public double Confidence { get; set; }

        /// <summary>
        /// Gets whether the match should be ignored.
        /// </summary>
        public bool Ignored { get; set; }

        /// <summary>
        ///  Gets or set whether this match can overlap with other text matches.
        /// </summary>
        public bool AllowMatchOverlap { get; set; }

        /// <summary>
        /// Gets or sets the priority of this match against other matches that whether this match can be overlapped with. 
        /// </summary>
        public MatchOverlapPriority MatchOverlapPriority { get; set; }

        /// <summary>
        /// Unsupported property.
        /// </summary>
        /// <exception cref="System.NotSupportedException">
        /// The token engine do not use composite patterns.
        /// </exception>
        public ITextMatch Parent
        {
            // Unsupported: the getter always returns null and the setter always throws
            // NotSupportedException, so code working through ITextMatch must not assign Parent on
            // this type.
            get
            {
                return null;
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Unsupported property.
        /// </summary>
        /// <exception cref="System.NotSupportedException">
        /// The token engine do not use composite patterns.
        /// </exception>
        public IList<ITextMatch> Children
        {
            // Same as Parent: the getter returns null and the setter throws, so callers must not
            // assign Children.
            get
            {
                return null;
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Compares if the current <see cref="Alnonex.Gavia.ForwardSearchMatch"/> instance is equal to another one.
        /// </summary>
        /// <param name="obj">
        /// The <see cref="Alnonex.Gavia.ForwardSearchMatch"/> object to check if it is equal to the current instance.
        /// </param>
        /// <returns>
        /// Returns <c>true</c> if the currect instance is equal to the specified one.
        /// </returns>
        public override bool Equals(object obj)
        {
            // Equality needs the same role schema, role and word count, plus first words that
            // compare equal with ==. Later words and the keywords are ignored. A match with no
            // words is never equal to any match.
            var other = obj as ForwardSearchMatch;
            if (other == null)
            {
                return false;
            }
            else if (RoleSchema == other.RoleSchema &&
                     Role == other.Role &&
                     Words.Count == other.Words.Count &&
                     Words.Count > 0 &&
                     Words[0] == other.Words[0])
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns>
        /// <para>A 32-bit signed integer hash code.</para>
        /// </returns>
        public override int GetHashCode()
        {
            unchecked
            {
                // Only fields that Equals also requires to agree are hashed, so equal matches
                // share a hash code; the first word is not hashed. The unchecked block lets the
                // multiplication by 397 wrap instead of throwing.
                int hash = RoleSchema == null ? 0 : RoleSchema.GetHashCode();
                hash = (hash * 397) ^ (Role == null ? 0 : Role.GetHashCode());
                hash = (hash * 397) ^ (Words == null ? 0 : Words.Count);
                return hash;
            }
        }
    }
}
