/*
 * Pairs two integers, Lo and Hi, with value equality: ranges are equal when both bounds match, and
 * GetHashCode mixes both bounds, so equal ranges hash alike.
 */
using System;

namespace Alnonex.Gavia
{
	class Range
	{
		public int Lo {
			get;
			set;
		}

		public int Hi {
			get;
			set;
		}

		public Range(int lo, int hi) {
			Lo = lo;
			Hi = hi;
		}

		public override bool Equals(object obj) {
			Range other = obj as Range;
			return other != null && other.Lo == this.Lo && other.Hi == this.Hi;
		}

		public override int GetHashCode() {
			int hash = 17;
			hash = hash * 23 + Lo;
			hash = hash * 23 + Hi;
			return hash;
		}

	}
}
