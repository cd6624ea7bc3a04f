/*
 * Encodes one or more images into a single output through an image filter chosen by encoding type.
 * Each encoder builds its own new instance of the chosen filter's type, so frames added here never
 * reach the registered filter. The expected order is construct (which calls InitFrames), then
 * AddFrame for each image, then Save, then Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Alnonex.Taldetro
{
	public sealed class ImageEncoder : IDisposable
	{
		#region Fields

		private IImageFilter _imageFilter;

		#endregion //Fields

		#region Constructors

		/// <summary>
		/// If no filter is registered for the type, the lookup yields null and the chained
		/// constructor throws ArgumentNullException.
		/// </summary>
		public ImageEncoder(ImageEncodingType encodingType)
			: this(encodingType, ImageFilterManager.GetImageFilter(encodingType))
		{
		}

		public ImageEncoder(ImageEncodingType encodingType, IImageFilter imageFilter)
		{
			if (imageFilter == null)
			{
				throw new ArgumentNullException("imageFilter");
			}
			//copy the image filter so that we don't share it
			_imageFilter = ImageFilterManager.CopyImageFilter(imageFilter);
			// Prepares the new instance to collect frames before any AddFrame call.
			_imageFilter.InitFrames(encodingType);
		}

		public ImageEncoder(ImageEncodingType encodingType, IList<ImageFilterPropertyValue> properties)
		{
			if (properties == null)
			{
				throw new ArgumentNullException("properties");
			}
			// Picks the first filter that supports every property, else the first that supports
			// any, else the first registered for the type, else the fallback filter.
			IImageFilter imageFilter = ImageFilterManager.GetImageFilter(encodingType, properties);
			if (imageFilter == null)
			{
				throw new NotSupportedException("Image filter with requested properties does not exist");
			}
			//copy the image filter so that we don't share it
			_imageFilter = ImageFilterManager.CopyImageFilter(imageFilter);
			_imageFilter.InitFrames(encodingType);
		}

		#region IDisposable Members

		public void Dispose()
		{
			if (_imageFilter != null)
			{
				// The filter is disposed only if it implements IDisposable; the field is cleared
				// in both cases.
				IDisposable disposableImageFilter = _imageFilter as IDisposable;
				if (disposableImageFilter != null)
				{
					disposableImageFilter.Dispose();
					disposableImageFilter = null;
				}
				_imageFilter = null;
			}
			GC.SuppressFinalize(this);
		}

		#endregion //IDisposable Members

		#endregion //Constructors

		#region Methods

		public void AddFrame(Image image)
		{
			AddFrame(image, null);
		}

		public void AddFrame(Image image, Dictionary<ImageFilterProperty, int> properties)
		{
			if (image == null)
			{
				throw new ArgumentNullException("image");
			}
			_imageFilter.AddFrame(image, properties);
		}

		public void Save(Stream stream)
		{
			if (stream == null)
			{
				throw new ArgumentNullException("stream");
			}
			_imageFilter.SaveFrames(stream);
		}

		public void SaveURI(Uri uri)
		{
			if (uri == null)
			{
				throw new ArgumentNullException("uri");
			}
			// Only the path part of the URI is used as a file name.
			Save(uri.LocalPath);
		}

		public void Save(string filename)
		{
			// FileMode.Create overwrites any existing file with that name.
			using (FileStream fileStream = new FileStream(filename, FileMode.Create))
			{
				_imageFilter.SaveFrames(fileStream);
			}
		}

		#endregion //Methods
	}
}
