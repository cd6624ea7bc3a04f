using System.IO.Packaging;
using System.IO;
using System;

namespace Alnonex.Tenda.Common.Model
{
    /// <summary>
    /// Streamprovider to use with the TENDA package file format. Manages package internals and keeps
    /// the file within which it operates open until it is closed.
    /// </summary>
    public sealed class PackageStreamProvider : IStreamProvider
    {
        private Package _package;
        private bool _wasClosed;
        private string _fileName;

        /// <summary>
        /// Ctor, do not call Close on the SreamProvider as it will make it unusable
        /// </summary>
        /// <param name="fileName">Full path to package</param>
        public PackageStreamProvider(string fileName)
            : this(fileName, false)
        {
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="fileName">Full path to package</param>
        /// <param name="overwrite">Whether or not to overwrite the file</param>
        public PackageStreamProvider(string fileName, bool overwrite)
        {
            this._fileName = fileName;
            // With overwrite, FileMode.Create truncates an existing package. Otherwise its parts
            // are kept and new ones are added.
            this._package = Package.Open(fileName, overwrite ? FileMode.Create : FileMode.OpenOrCreate);
        }

        #region IStreamProvider Members

        /// <summary>
        /// Gets a binary stream
        /// Note that the stream returned should be closed or disposed when it is to be closed as
        /// the PackageStreamProvider will otherwise be unable to close the package
        /// </summary>
        /// <param name="model">The model from which the data was loaded</param>
        /// <param name="storageTag">The computed storagetag will be found here (if not already set in model as GetStorageTag before)</param>
        /// <param name="appendGuid">Whether a GUID will be appended</param>
        /// <returns>Returns a writable stream</returns>
        public Stream GetBinaryWriteStream(ModelObject model, out string storageTag, bool appendGuid)
        {
            if (model == null)
            {
                throw new ArgumentNullException("model", "model must not be null");
            }

            storageTag = ParseStorageTag(model, appendGuid);
            // After Dispose the package is closed; Reopen uses FileMode.Open, so the file must
            // still exist on disk.
            if (this._wasClosed)
            {
                Reopen();
            }

            var s = GetPart(storageTag, "application/octet-stream");
            // Truncating the existing part keeps a shorter write from leaving the tail of the
            // earlier content behind.
            s.SetLength(0); // Clear stream
            return s;
        }

        /// <summary>
        /// Gets a stream (xml)
        /// Not that the stream returned should be closed or disposed when it is closed as
        /// the PackageStreamProvider will otherwise be unable to close the package
        /// </summary>
        /// <param name="model">The model from which the data was loaded (unless wantedTag is specified)</param>
        /// <param name="storageTag">The final storagetag will be derived from here</param>
        /// <param name="appendGuid">Whether to append a GUID to the whatever storag tag is used</param>
        /// <returns>Returns a writable XML stream</returns>
        public Stream GetWriteStream(ModelObject model, out string storageTag, bool appendGuid)
        {
            if (model == null)
            {
                throw new ArgumentNullException("model", "model must not be null");
            }

            storageTag = ParseStorageTag(model, appendGuid);
            if (this._wasClosed)
            {
                Reopen();
            }
            var s = GetPart(storageTag);
            s.SetLength(0); // Clear stream
            return s;
        }

        /// <summary>
        /// For folder "Pages" and tag "P1" this gives "/Pages/P1", or "/Pages/P1_" plus a new GUID
        /// with appendGuid; without a folder it gives "/P1". Every call with appendGuid yields a
        /// new tag.
        /// </summary>
        private static string ParseStorageTag(IStoreable model, bool appendGuid)
        {
            string storageTag;
            if (model.GetStorageFolder() != null)
            {
                storageTag = "/" + model.GetStorageFolder() + "/" + model.GetStorageTag() +
                              (appendGuid ? "_" + Guid.NewGuid().ToString() : "");
            }
            else
            {
                storageTag = "/" + model.GetStorageTag() + (appendGuid ? "_" + Guid.NewGuid().ToString() : "");
            }
            return storageTag;
        }

        private Stream GetPart(string storageTag, string type = "text/xml")
        {
            if (storageTag == null)
            {
                throw new ArgumentNullException("storageTag", "storageTag cannot be null");
            }
            // Package part URIs must start with "/", so "Img" becomes "/Img".
            if (!storageTag.StartsWith("/"))
            {
                storageTag = "/" + storageTag;
            }

            Uri u = new Uri(storageTag, UriKind.Relative);
            // CreatePart throws for an existing part. The content type is only set when the part
            // is created; an existing part keeps its own.
            if (!_package.PartExists(u))
            {
                _package.CreatePart(u, type, CompressionOption.Normal);
            }
            var p = _package.GetPart(u);
            return p.GetStream(FileMode.OpenOrCreate);
        }

        /// <summary>
        /// Gets a stream to read from
        /// Note that the stream returned should be closed or disposed when it is closed as
        /// the PackageStreamProvider will otherwise be unable to close the package
        /// </summary>
        /// <param name="storageTag">Name of properity to read</param>
        /// <returns>Freshly opened readable stream</returns>
        public Stream GetReadStream(string storageTag)
        {
            if (storageTag == null)
            {
                throw new ArgumentNullException("storageTag", "storageTag cannot be null");
            }
            if (!storageTag.StartsWith("/"))
            {
                storageTag = "/" + storageTag;
            }
            if (this._wasClosed)
            {
                Reopen();
            }
            // Package.GetPart throws when the part does not exist, so reading an unknown tag fails
            // here rather than returning an empty stream.
            return _package.GetPart(new Uri(storageTag, UriKind.Relative)).GetStream(FileMode.Open, FileAccess.Read);
        }

        /// <summary>
        /// Package.Open(path, mode) opens the file without sharing, so any package still held is
        /// closed before the file is opened again.
        /// </summary>
        internal void Reopen()
        {
            if (_package != null)
                _package.Close();
            this._package = Package.Open(this._fileName, FileMode.Open);
            this._wasClosed = false;
        }

        /// <summary>
        /// Disposes the used steambuffer; if KeepAlive is set, does nothing.
        /// </summary>
        public void Dispose()
        {
            // With KeepAlive the package stays open and _wasClosed stays false, so Close does
            // nothing either.
            if (KeepAlive)
            {
                return;
            }
            // Set before closing so the next stream request reopens the file.
            this._wasClosed = true;
            _package.Close();
        }

        /// <summary>
        /// Calls Dispose and closes the underlying package
        /// </summary>
        public void Close()
        {
            Dispose();
        }

        /// <summary>
        /// If true will disallow closing of StremProvider; this is necessary as MM4-Excel can disalow those actions
        /// from the plugin. KeepAlive should always be checked before any call to dispose or close
        /// </summary>
        public bool KeepAlive { get; set; }
        #endregion

        #region IStreamProvider Members

        /// <summary>
        /// Gets a stream to write to
        /// Note that the stream returned should be closed or disposed when it is closed as
        /// the PackageStreamProvider will otherwise be unable to close the package
        /// </summary>
        /// <param name="wantedTag">What tag to write (before making sure it is unique)</param>
        /// <param name="isBinary">Determines wheater or not the stream should be in binary or ASCII format</param>
        /// <param name="storageTag">Final storagetag after uniquating process</param>
        /// <param name="appendGuid">Whether to append a guid to the storage tag before finalizing it</param>
        /// <returns>Writable stream</returns>
        public Stream GetWriteStream(string wantedTag, bool isBinary, out string storageTag, bool appendGuid)
        {
            // No folder and no leading slash are added here. GetPart adds the slash, so "Img" is
            // stored in "/Img" but handed back as "Img".
            storageTag = wantedTag + (appendGuid ? "_" + Guid.NewGuid().ToString() : "");
            if (this._wasClosed)
            {
                Reopen();
            }

            var s = GetPart(storageTag, isBinary ? "application/octet-stream" : "text/xml");
            s.SetLength(0); // Clear stream
            return s;
        }
        /// <summary>
        /// The name of the property in memory to save to
        /// </summary>
        public string StorageIdentifier { get { return _fileName; } }
        #endregion
    }
}
