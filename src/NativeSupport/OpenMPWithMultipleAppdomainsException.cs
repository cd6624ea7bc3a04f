/*
 * Internal exception with no message parameter: the parameterless constructor keeps the base
 * default message, and the other constructor serves deserialization.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Security;

namespace NativeSupport
{
	[Serializable]
	internal class OpenMPWithMultipleAppdomainsException : System.Exception
	{
		protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		public OpenMPWithMultipleAppdomainsException()
		{
		}
	}
}
