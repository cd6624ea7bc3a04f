using System.Collections.Generic;

using MIVONEX.RT.API.Interfaces;

namespace Alnonex.Common.Import
{
    /// <summary>
    /// Implementations import one document per call. The caller passes addedAttachmentsList in so
    /// it can still see which attachments were added when Import fails partway through.
    /// </summary>
    public interface ISingleImporter
    {
        /// <summary>
        /// The interface implementation has to import a single entity (document) with the given parameters.
        /// </summary>
        /// <param name="processLayer">The MIVONEX process layer</param>
        /// <param name="configurationLayer">The MIVONEX Configuration layer</param>
        /// <param name="pathForImport">Path to the document that shall be imported</param>
        /// <param name="infoLogger">Logger for Batchimport exceptions</param>
        /// <param name="addedAttachmentsList">list of attachments that were successfully added to the imported document.
        /// can be used if an exception occurs
        /// </param>
        /// <returns>the Import status that is used if the imports moves the batch in error or leaves them untouched</returns>
        ImportStatus Import(ISTGProcess processLayer, ISTGConfiguration configurationLayer, string pathForImport, ActivityDebugLogger infoLogger, List<string> addedAttachmentsList);
    }
}
