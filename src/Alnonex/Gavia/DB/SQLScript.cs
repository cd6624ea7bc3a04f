/*
 * Reads the embedded SQL script SQLScripts.MSSQLDbInit.sql from this assembly, finding it through
 * the namespace of the SQLScript type.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;

namespace Alnonex.Gavia.DB
{
    internal static class SQLScript
    {
        private const string THIS_CLASS_NAME = "SQLScript";

        private static Assembly _assembly = Assembly.GetExecutingAssembly();

        public static string MSSQLDbInit
        {
            get
            {
                // Removes the class name from the full type name, e.g. Alnonex.Gavia.DB.SQLScript
                // becomes Alnonex.Gavia.DB., whose trailing dot joins the resource folder name.
                string namespaceName = _assembly.GetTypes().SingleOrDefault(t => t.Name == THIS_CLASS_NAME).ToString().Replace(THIS_CLASS_NAME, String.Empty);
                string resourceName = String.Format("{0}SQLScripts.MSSQLDbInit.sql", namespaceName);

                string value;

                // Returns null when no resource has that name, and StreamReader then throws
                // ArgumentNullException.
                Stream resourceStream = _assembly.GetManifestResourceStream(resourceName);
                StreamReader sr = new StreamReader(resourceStream);
                value = sr.ReadToEnd();

                return value;
            }
        }
    }
}
