/*
 * Exception carrying two causes: the usual InnerException as the primary failure and
 * NestedException for a second failure raised afterwards. ToString lays both out in marked start
 * and end sections after the type and message. The serialization constructor and GetObjectData
 * keep NestedException across serialization under one shared key.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace NativeSupport
{
	[Serializable]
	internal class ModuleLoadExceptionHandlerException : ModuleLoadException
	{
		private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

		private System.Exception m_NestedException;

		protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			// Reads the key that GetObjectData writes, so renaming one side without the other
			// breaks deserialization of the nested exception.
			NestedException = (System.Exception)info.GetValue("NestedException", typeof(System.Exception));
		}

		public ModuleLoadExceptionHandlerException(string message, System.Exception innerException, System.Exception nestedException)
			: base(message, innerException)
		{
			NestedException = nestedException;
		}

		public System.Exception NestedException
		{
			get
			{
				return m_NestedException;
			}
			set
			{
				m_NestedException = value;
			}
		}

		public override string ToString()
		{
			string text;
			if (InnerException != null)
			{
				text = InnerException.ToString();
			}
			else
			{
				text = string.Empty;
			}
			string text2;
			if (NestedException != null)
			{
				text2 = NestedException.ToString();
			}
			else
			{
				text2 = string.Empty;
			}
			// Any null part becomes an empty string, so with no inner or nested exception both
			// sections still print, just empty. {0} is the runtime type, so subclasses show their
			// own name.
			return string.Format("\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n", new object[]
			{
				GetType(),
				Message != null ? Message : string.Empty,
				text != null ? text : string.Empty,
				text2 != null ? text2 : string.Empty
			});
		}

		[SecurityCritical]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("NestedException", NestedException, typeof(System.Exception));
		}
	}
}
