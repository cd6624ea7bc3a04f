using System;

namespace Taldetro.TextMatching
{
    /// <summary>
    /// Provides tools for performing fuzzy matching.
    /// </summary>
    public static class FuzzyMatching
    {
        /// <summary>
        /// Calculates the distance between two strings.
        /// </summary>
        /// <param name="arg1">A string.</param>
        /// <param name="arg2">Another string.</param>
        /// <returns>The difference metric between both strings.</returns>
        public static int CalculateDistance(string arg1, string arg2)
        {
            if (arg1 == null)
                throw new ArgumentNullException("arg1");
            if (arg2 == null)
                throw new ArgumentNullException("arg2");
            // Equal strings return 0 without allocating the arrays.
            if (arg1 == arg2)
                return 0;

            // Convert to char arrays so we can work at character level rather than
            // string level. Needed for internal distance calculation.
            var charsArg1 = arg1.ToCharArray();
            var charsArg2 = arg2.ToCharArray();

            return InternalCalculateLevenshteinDistanceSingleRow(charsArg1, charsArg2);
        }

        /// <summary>
        /// Compares two strings.
        /// </summary>
        /// <param name="arg1">A string.</param>
        /// <param name="arg2">Another string.</param>
        /// <returns>The similarity measure between both strings.</returns>
        public static double Compare(string arg1, string arg2)
        {
            if (arg1 == null)
                throw new ArgumentNullException("arg1");
            if (arg2 == null)
                throw new ArgumentNullException("arg2");

            var maxDistance = Math.Max(arg1.Length, arg2.Length);
            if (arg1 == arg2)
                return 1.0d;

            // Convert to char arrays so we can work at character level rather than
            // string level. Needed for internal distance calculation.
            var charsArg1 = arg1.ToCharArray();
            var charsArg2 = arg2.ToCharArray();

            var distance = InternalCalculateLevenshteinDistanceSingleRow(charsArg1, charsArg2);
            // The result runs from 0 to 1 because the distance never exceeds the longer length.
            // Example: "kitten" and "sitting" are 3 apart with max 7, giving 4/7, about 0.57. Two
            // empty strings are equal and give 1.0.
            return (maxDistance - distance) / (double)maxDistance;
        }

        /// <summary>
        /// Compares two arrays of characters.
        /// </summary>
        /// <param name="arg1">A character array.</param>
        /// <param name="arg2">Another character array.</param>
        /// <returns>The similarity measure between both arrays of characters.</returns>
        public static double Compare(char[] arg1, char[] arg2)
        {
            if (arg1 == null)
                throw new ArgumentNullException("arg1");
            if (arg2 == null)
                throw new ArgumentNullException("arg2");

            var maxDistance = Math.Max(arg1.Length, arg2.Length);
            // Two empty arrays give 0 here, whereas two empty strings give 1.0 from the string
            // overload.
            if (maxDistance == 0)
                return 0;

            var distance = InternalCalculateLevenshteinDistanceSingleRow(arg1, arg2);
            return (maxDistance - distance) / (double)maxDistance;
        }

        private static int InternalCalculateLevenshteinDistanceSingleRow(char[] charArg1, char[] charArg2)
        {
            var len1 = charArg1.Length;
            var len2 = charArg2.Length;

            if (len1 == 0)
                return len2;
            if (len2 == 0)
                return len1;

            // Find the largest and smallest strings. We will optimize by using the smaller
            // string's length to conserve memory. The loop below runs the shortest distance.
            int longerLength, shorterLength;
            char[] longerChars, shorterChars;
            // The distance is symmetric, so swapping the arguments does not change the result.
            if (len1 >= len2)
            {
                longerLength = len1;
                shorterLength = len2;
                longerChars = charArg1;
                shorterChars = charArg2;
            }
            else
            {
                longerLength = len2;
                shorterLength = len1;
                longerChars = charArg2;
                shorterChars = charArg1;
            }

            // Matrix row buffer. We only need a single row since we can represent the rest of the
            // rows in a triangular matrix.
            var rowBuffer = new int[longerLength + 1];

            // initialized the first row
            rowBuffer[0] = 0;
            // Row 0: turning an empty prefix into j characters costs j insertions.
            for (int i = 1; i <= longerLength; i++)
                rowBuffer[i] = i;

            // evaluate
            for (int i = 1; i <= shorterLength; i++)
            {
                // cell is going to be used for diag calculations. It takes the value
                // from the cell 'before' the one we are evaluating. We must save this
                // value before we overwrite it for the next loop.
                int cell;                
                
                // Store the value of the row signifying the beginning of each line (or column).
                // This optimization must take place since we are shifting values in the same
                // row constantly, and if we do not save the value, we will overwrite it.
                int previousRowStart = rowBuffer[0];
                
                // overwrite with the new row identifier using the outer loop counter
                rowBuffer[0] = i;

                // evaluate the triangular matrix cells
                for (int j = 1; j <= longerLength; j++)
                {
                    // save the cell value for the next position
                    cell = previousRowStart;
                    // Now cell holds the diagonal (previous row, j-1) and previousRowStart the
                    // cell above (previous row, j), while rowBuffer[j-1] already holds this row's
                    // left cell. Swapping these two lines breaks the result.
                    previousRowStart = rowBuffer[j];
                    
                    // if the characters match in the two sets
                    if (longerChars[j - 1] == shorterChars[i - 1])
                    {
                        // On a match the diagonal alone is enough, since it is never more than a
                        // neighbour plus one.
                        rowBuffer[j] = cell;
                    }
                    else // if the characters don't match
                    {
                        // then the current cell is 1 + the smallest of [diagCell, cellAbove, cellLeft]

                        rowBuffer[j] = 1 + Math.Min(Math.Min(rowBuffer[j - 1], cell), previousRowStart);
                    }
                }
            }

            // the distance is the bottommost right-most cell of the triangular matrix
            return rowBuffer[longerLength];
        }
    }
}
