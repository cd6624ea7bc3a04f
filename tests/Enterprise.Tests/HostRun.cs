using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Enterprise.Tests
{
    /// <summary>Runs an activity through the host runner stand-in on files written to a fresh folder.</summary>
    public sealed class HostRun
    {
        /// <summary>An 8x8 white bitonal TIFF.</summary>
        public static readonly byte[] TinyTiff = Convert.FromBase64String("SUkqAIgAAAD//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////w0AAAEDAAEAAAAIAAAAAQEDAAEAAAAIAAAAAgEDAAEAAAAQAAAAAwEDAAEAAAABAAAABgEDAAEAAAABAAAACgEDAAEAAAABAAAAEQEEAAEAAAAIAAAAEgEDAAEAAAABAAAAFQEDAAEAAAABAAAAFgEDAAEAAAAIAAAAFwEEAAEAAACAAAAAHAEDAAEAAAABAAAAKQEDAAIAAAAAAAEAAAAAAA==");

        /// <summary>
        /// A new GUID per instance keeps the config.json and document.json of separate runs apart.
        /// The "N" format gives 32 hex digits with no hyphens.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "enterprise-tests", Guid.NewGuid().ToString("N"));

        public HostRun() { Directory.CreateDirectory(Folder); }

        public string Write(string name, byte[] content)
        {
            string path = Path.Combine(Folder, name);
            // The name may contain subfolders, which are created before the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// Encoding.UTF8.GetBytes writes no byte order mark, only the text.
        /// </summary>
        public string Write(string name, string content) => Write(name, System.Text.Encoding.UTF8.GetBytes(content));

        /// <summary>Runs an unattended activity on document.json and returns the resulting document.</summary>
        public JObject Run(string activityType, string configJson, string documentJson) =>
            JObject.Parse(MIVONEX.RT.Host.Host.Run(activityType, Write("config.json", configJson), Write("document.json", documentJson)));

        /// <summary>Runs one tick of a timer activity and returns the work items it created.</summary>
        public JArray RunTimer(string activityType, string configJson) =>
            JArray.Parse(MIVONEX.RT.Host.Host.Run(activityType, Write("config.json", configJson), null));
    }
}
