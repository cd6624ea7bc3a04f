/*
 * Decodes image frames from a stream or file by handing the stream to an image filter chosen from
 * its leading bytes through ImageFilterManager. The filter is picked on first use and cached in
 * _imageFilter. When a filter throws NotSupportedException, the next candidate for the same
 * encoding type is tried, then the first fallback filter. The loop ends when no candidate is left,
 * which raises NotSupportedException. The frame count is computed once and then cached. Disposing
 * closes the stream unless leaveOpen was passed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Alnonex.Taldetro
{
	public sealed class ImageDecoder : IDisposable
	{
		#region Fields

		private Stream _stream;
		private IImageFilter _imageFilter;
		/// <summary>
		/// Null until FrameCount is first read; setFrameCount fills it and later reads reuse the
		/// value.
		/// </summary>
		private int? _frameCount;
		private bool _leaveOpen;

		#endregion //Fields

		#region Constructors

		public ImageDecoder(Stream stream)
			: this(stream, false)
		{
		}

		public ImageDecoder(Stream stream, bool leaveOpen)
		{
			if (stream == null)
			{
				throw new ArgumentNullException("stream");
			}
			_stream = stream;
			// The stream must be seekable, because setting Position on a non-seekable stream
			// throws and the filters rewind it repeatedly.
			_stream.Position = 0;
			_leaveOpen = leaveOpen;
		}

		public ImageDecoder(Stream stream, IImageFilter imageFilter)
			: this(stream, imageFilter, false)
		{
		}

		public ImageDecoder(Stream stream, IImageFilter imageFilter, bool leaveOpen)
		{
			if (stream == null)
			{
				throw new ArgumentNullException("stream");
			}
			_stream = stream;
			_stream.Position = 0;
			_imageFilter = imageFilter;
			_leaveOpen = leaveOpen;
		}

		public ImageDecoder(string filename)
		{
			_stream = File.OpenRead(filename);
			_leaveOpen = false;
		}

		public ImageDecoder(string filename, IImageFilter imageFilter)
		{
			_stream = File.OpenRead(filename);
			_imageFilter = imageFilter;
			_leaveOpen = false;
		}

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Passes false, so a finalized decoder never touches the stream; only an explicit Dispose
		/// closes it.
		/// </summary>
		~ImageDecoder()
		{
			Dispose(false);
		}

		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				// With leaveOpen the caller still owns the stream, but the reference is dropped in
				// both cases.
				if (_stream != null && !_leaveOpen)
				{
					_stream.Dispose();
				}
				_stream = null;
			}
		}

		#endregion //IDisposable Members

		#endregion //Constructors

		#region Properties

		public int FrameCount
		{
			get
			{
				if (!_frameCount.HasValue)
				{
					setFrameCount();
				}
				return _frameCount.Value;
			}
		}

		#endregion //Properties

		#region Methods

		private void setFrameCount()
		{
			IImageFilter currentImageFilter = getCurrentImageFilter();
			// Ends either on success or when getNextImageFilter throws NotSupportedException from
			// inside the catch block, which leaves the loop.
			while (true)
			{
				try
				{
					_frameCount = currentImageFilter.GetFrameCount(_stream);
					break;
				}
				catch (NotSupportedException)
				{
					//imageFilter not supported, try to get the next one from the list
					currentImageFilter = getNextImageFilter(currentImageFilter);
					continue;
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					// Rewinds after every attempt, including failed ones, so the next filter sees
					// the stream from its first byte.
					_stream.Position = 0;
				}
			}
		}

		public Image GetImageFromFrame(int frameIndex)
		{
			int width;
			int height;
			int stride;
			double xresolution;
			double yresolution;
			ImagePixelFormat pixelFormat;
			byte[] imageData;
			GetImageFromFrame(frameIndex, out width, out height, out stride, out xresolution, out yresolution, out pixelFormat, out imageData);
			return new Image(imageData, width, height, xresolution, yresolution, stride, pixelFormat);
		}

		[SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters")]
		public void GetImageFromFrame(int frameIndex, out int width, out int height, out int stride, out double xresolution, out double yresolution, out ImagePixelFormat pixelFormat, out byte[] imageData)
		{
			IImageFilter currentImageFilter = getCurrentImageFilter();
			while (true)
			{
				try
				{
					currentImageFilter.Decode(_stream, frameIndex, out width, out height, out stride, out xresolution, out yresolution, out pixelFormat, out imageData);
					break;
				}
				catch (NotSupportedException)
				{
					//imageFilter not supported, try to get the next one from the list
					currentImageFilter = getNextImageFilter(currentImageFilter);
					continue;
				}
				catch (Exception)
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Detection reads the first 8 bytes. A stream shorter than that, or one matching no known
		/// signature, goes straight to the fallback filter.
		/// </summary>
		private IImageFilter getCurrentImageFilter()
		{
			if (_imageFilter == null)
			{
				IImageFilter imageFilter = ImageFilterManager.GetNextImageFilter(_stream, null);
				if (imageFilter == null)
				{
					throw new NotSupportedException("Unsupported image format");
				}
				_imageFilter = imageFilter;
			}
			return _imageFilter;
		}

		private IImageFilter getNextImageFilter(IImageFilter currentImageFilter)
		{
			IImageFilter imageFilter = ImageFilterManager.GetNextImageFilter(_stream, currentImageFilter);
			if (imageFilter == null)
			{
				throw new NotSupportedException("Unsupported image format");
			}
			// Replaces the cached filter, so later calls start with the last filter that was tried
			// rather than the first one.
			_imageFilter = imageFilter;
			return _imageFilter;
		}

		#endregion // Methods
	}
}
