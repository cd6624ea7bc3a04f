using System;
using System.IO;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Save and Load work on raw streams, and each implementation sets the format.
    /// </summary>
    public interface IMethodStorage
    {
        /// <summary>
        /// Gets the name of the content locator method.
        /// </summary>
        /// <value>The name of the content locator method.</value>
        String MethodName { get; }

        void Save(Stream outputStream);
        void Load(Stream inputStream);
    }

    public interface IModelStorage : IMethodStorage
    {
        int DBVersion { get; set; }
    }
}
