using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Alnonex.Taldetro
{
	/// <summary>
	/// Picks an IImageFilter per encoding type. Filters load once, on first use or through
	/// Register, and the WPF filter, when available, sits under Unknown as the fallback.
	/// </summary>
	public static class ImageFilterManager
	{
		#region Fields
		private static bool _isInitialized = false;
		private static Dictionary<ImageEncodingType, List<IImageFilter>> _imageFilters = new Dictionary<ImageEncodingType, List<IImageFilter>>();
		private static object _locker = new object();
		private static string _endorseString = "Alnonex Image Components " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
		/// <summary>
		/// Entries are tried in list order against the first 8 bytes, comparing only each
		/// signature's length; the first match wins.
		/// </summary>
		private static List<KeyValuePair<byte[], ImageEncodingType>> _magicNumbers = new List<KeyValuePair<byte[], ImageEncodingType>>
        {
            new KeyValuePair<byte[], ImageEncodingType>(new byte[] { 0x49, 0x49, 0x2A, 0x00 }, ImageEncodingType.ImageEncodingTypeTiff), //<TIFF (Intel byte order)> <42> <8>
            new KeyValuePair<byte[], ImageEncodingType>(new byte[] { 0x4D, 0x4D, 0x00, 0x2A }, ImageEncodingType.ImageEncodingTypeTiff), //<TIFF (Motorola byte order)> <42> <8>
            new KeyValuePair<byte[], ImageEncodingType>(new byte[] { 0xFF, 0xD8, 0xFF }, ImageEncodingType.ImageEncodingTypeJpg), //<JPG (Jpeg...) <FF D8 FF>
            new KeyValuePair<byte[], ImageEncodingType>(new byte[] { 0x25, 0x50, 0x44, 0x46 }, ImageEncodingType.ImageEncodingTypePdf), //<PDF (.pdf)> "%PDF"
            new KeyValuePair<byte[], ImageEncodingType>(new byte[] { 0x42, 0x4D }, ImageEncodingType.ImageEncodingTypeBmp), //<BMP> "BM"
            new KeyValuePair<byte[], ImageEncodingType>(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, ImageEncodingType.ImageEncodingTypePng), //<PNG> .PNG
            new KeyValuePair<byte[], ImageEncodingType>(new byte[] { 0x47, 0x49, 0x46, 0x38 }, ImageEncodingType.ImageEncodingTypeGif), //<GIF> GIF8
        };
		#endregion //Fields

		#region Properties

		public static string ImageProducerEndorseString
		{
			get
			{
				return _endorseString;
			}
			set
			{
				_endorseString = value;
			}
		}

		#endregion //Properties

		#region Methods

		public static IImageFilter GetImageFilter(Stream stream)
		{
			return GetNextImageFilter(stream, null);
		}

		internal static IImageFilter GetImageFilter(ImageEncodingType imageEncodingType)
		{
			return GetNextImageFilter(imageEncodingType, null);
		}

		internal static IImageFilter GetNextImageFilter(Stream stream, IImageFilter currentImageFilter)
		{
			return GetNextImageFilter(getImageEncodingType(stream), currentImageFilter);
		}

		internal static IImageFilter GetNextImageFilter(ImageEncodingType imageEncodingType, IImageFilter currentImageFilter)
		{
			// registerInternal checks _isInitialized again inside the lock, so concurrent first
			// calls scan the folders only once.
			if (!_isInitialized)
			{
				lock (_locker)
				{
					registerInternal();
				}
			}

			//if we have image filters for the type, try to find the proper one
			List<IImageFilter> imageFilters;
			if (_imageFilters.TryGetValue(imageEncodingType, out imageFilters))
			{
				// Returns the filter after currentImageFilter. Since previousImageFilter starts as
				// null, a null current yields the first one. With [A,B,C], current B gives C;
				// current C, or a filter not in the list, falls through to Unknown.
				IImageFilter previousImageFilter = null;
				foreach (IImageFilter imageFilter in imageFilters)
				{
					if (object.ReferenceEquals(previousImageFilter, currentImageFilter))
					{
						return imageFilter;
					}
					previousImageFilter = imageFilter;
				}
			}

			//cannnot find the specific one, so just return the first unknown one.
			if (_imageFilters.TryGetValue(ImageEncodingType.ImageEncodingTypeUnknown, out imageFilters))
			{
				// Only the first Unknown filter is offered, and only once; if it is already
				// current, null ends the chain.
				IImageFilter imageFilter = imageFilters.FirstOrDefault();
				if (!object.ReferenceEquals(imageFilter, currentImageFilter))
				{
					return imageFilter;
				}
			}

			return null;
		}

		internal static IImageFilter GetImageFilter(ImageEncodingType imageEncodingType, IList<ImageFilterPropertyValue> properties)
		{
			if (!_isInitialized)
			{
				lock (_locker)
				{
					registerInternal();
				}
			}
			List<IImageFilter> imageFilters;
			if (_imageFilters.TryGetValue(imageEncodingType, out imageFilters))
			{
				// The preference runs in three tiers: a filter that supports every property, then
				// one that supports any property, then the first one. An empty property list makes
				// the first filter match in the first tier.
				foreach (IImageFilter imageFilter in imageFilters)
				{
					//check if this filter can support all the parameters
					bool fSupportAll = true;
					foreach (ImageFilterPropertyValue property in properties)
					{
						if (!imageFilter.CheckEncodingCapability(imageEncodingType, property))
						{
							fSupportAll = false;
							break;
						}
					}
					//if so, it is the one, return it.
					if (fSupportAll)
					{
						return imageFilter;
					}
				}
				// no one supports all parameters, just find the first one supports any parameters.
				foreach (IImageFilter imageFilter in imageFilters)
				{
					foreach (ImageFilterPropertyValue property in properties)
					{
						if (imageFilter.CheckEncodingCapability(imageEncodingType, property))
						{
							return imageFilter;
						}
					}
				}
				//no one supports any advanced parameters, just return the first one
				if (imageFilters.Count > 0)
				{
					return imageFilters.First();
				}
			}

			//see if there is a default one
			if (_imageFilters.TryGetValue(ImageEncodingType.ImageEncodingTypeUnknown, out imageFilters))
			{
				return imageFilters.FirstOrDefault();
			}

			return null;
		}

		internal static IImageFilter CopyImageFilter(IImageFilter srcImageFilter)
		{
			// This creates a fresh instance through the parameterless constructor; no state is
			// copied, and a type without such a constructor throws.
			return (IImageFilter)Activator.CreateInstance(srcImageFilter.GetType());
		}
		[SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
		public static void Register(Dictionary<ImageEncodingType, List<IImageFilter>> imageFilters)
		{
			//One possible reason for the exception is that the application called Image... method before calling this method.
			if (_isInitialized)
			{
				throw new InvalidOperationException("image filters already initialized");
			}
			// Register must run before any lookup, because a lookup initializes and every later
			// Register throws.
			lock (_locker)
			{
				if (!_isInitialized)
				{
					if (imageFilters == null)
					{
						registerInternal();
					}
					else
					{
						// Only the dictionary is copied; the lists inside are the caller's own, so
						// later changes to them are seen here.
						_imageFilters = new Dictionary<ImageEncodingType, List<IImageFilter>>(imageFilters);
						// An empty dictionary gets only the WPF fallback, whereas null scans the
						// folders as on first use.
						if (_imageFilters.Count == 0)
						{
							//fallback to system provided 
							addSystemImageFilter();
						}
					}
					_isInitialized = true;
				}
				else
				{
					throw new InvalidOperationException("image filters already initialized");
				}
			}
		}

		private static void registerInternal()
		{
			if (!_isInitialized)
			{
				//Current taldetro code estimates the folders differently for Console app and Web app
				//need to decide the more optimized one, currently I didn't find the right API to use,
				//so use it twice.
				//---first location: the directory where the process executable file is located,
				//---(Not sure if this is the right API for web application)
				//---which is the typical mode for winform app and some console app.
				string exePath = null;
				Assembly executableAssembly = Assembly.GetEntryAssembly();
				if (executableAssembly != null)
				{
					exePath = executableAssembly.Location;
					FileInfo file = new FileInfo(exePath);
					// exePath is set to the folder even when the file is missing, so a matching
					// assembly folder is still skipped below.
					exePath = file.DirectoryName;
					if (file.Exists)
					{
						loadImageFilterAssemblies(exePath);
						//also load from the subDirectory
						string subPath = Path.Combine(exePath, is64BitProcess() ? "x64" : "x86");
						if (Directory.Exists(subPath))
						{
							loadImageFilterAssemblies(subPath);
						}
					}
				}
				//-- second location: the directory where the assembly file is located.
				//---which is the typical mode for web application and some console app.
				string assemblyPath = Assembly.GetExecutingAssembly().Location;
				FileInfo fileinfo = new FileInfo(assemblyPath);
				assemblyPath = fileinfo.DirectoryName;
				if (assemblyPath != exePath)
				{
					if (fileinfo.Exists)
					{
						loadImageFilterAssemblies(assemblyPath);
						//also load from the subDirectory
						string subPath = Path.Combine(assemblyPath, is64BitProcess() ? "x64" : "x86");
						if (Directory.Exists(subPath))
						{
							loadImageFilterAssemblies(subPath);
						}
					}
				}

				//fallback to system provided 
				addSystemImageFilter();

				_isInitialized = true;
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		private static void addSystemImageFilter()
		{
			// Because createImageFilterWPF is not inlined, a missing WPF fails at this call and
			// the catch takes it.
			try
			{
				// Add throws if a loaded filter already claimed Unknown; the catch then keeps that
				// list and adds no WPF filter.
				_imageFilters.Add(ImageEncodingType.ImageEncodingTypeUnknown, new List<IImageFilter>() { createImageFilterWPF() });
			}
			catch (Exception)
			{
				//WPF is not available (e.g. on Mono): no system fallback
			}
		}

		//kept apart: a method naming ImageFilterWPF cannot be compiled where WPF is missing
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static IImageFilter createImageFilterWPF()
		{
			return new ImageFilterWPF();
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		[SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Reflection.Assembly.LoadFile")]
		private static void loadImageFilterAssemblies(string dllPath)
		{
			DirectoryInfo dir = new DirectoryInfo(dllPath);
			if (!dir.Exists)
			{
				return;
			}
			FileInfo[] files = dir.GetFiles("Taldetro.ImageFilter.*.dll");
			foreach (FileInfo file in files)
			{
				try
				{
					//LoadFrom() is OK for image filter, but to be consistent with other places, we will use LoadFile()
					Assembly imageAssembly = Assembly.LoadFile(file.FullName);
					// Passing false returns null instead of throwing, so assemblies without the
					// loader type are skipped.
					Type imageFilterClassLoader = imageAssembly.GetType("Alnonex.Taldetro.ImageFilter.ImageFilterClassLoader", false);
					if (imageFilterClassLoader == null)
					{
						continue;
					}
					IImageFilter imageFilter = (IImageFilter)imageFilterClassLoader.InvokeMember("LoadImageFilterInstance", System.Reflection.BindingFlags.InvokeMethod, Type.DefaultBinder, "", new object[] { });
					// Any failure in loading, invoking or casting is swallowed, so a bad file just
					// adds no filter.
					fillImageFilter(imageFilter);
				}
				catch (Exception)
				{
					//ignore invalid image filter assembly
				}
			}
		}

		private static void fillImageFilter(IImageFilter imageFilter)
		{
			//Add image filter into supported image types.
			foreach (KeyValuePair<ImageEncodingType, ImageFilterImportance> result in imageFilter.SupportedTypes)
			{
				ImageEncodingType encodingType = result.Key;
				List<IImageFilter> imageFilters;
				if (_imageFilters.TryGetValue(encodingType, out imageFilters))
				{
					imageFilters.Add(imageFilter);
					// sort the image filters descendingly according to priorities.
					_imageFilters[encodingType] = imageFilters.OrderByDescending(x => x.SupportedTypes[encodingType]).ToList();
				}
				else
				{
					_imageFilters[encodingType] = new List<IImageFilter>() { imageFilter };
				}
			}
		}

		private static bool is64BitProcess()
		{
			if (IntPtr.Size == 8)
			{
				return true;
			}
			if (IntPtr.Size == 4)
			{
				return false;
			}
			// Only 4- and 8-byte pointers are recognised.
			throw new NotSupportedException("Unexpected result for is64BitProcess");
		}

		private static ImageEncodingType getImageEncodingType(Stream stream)
		{
			byte[] bytes = new byte[8];
			ImageEncodingType imageEncodingType = ImageEncodingType.ImageEncodingTypeUnknown;
			// Setting Position requires a seekable stream; a non-seekable one throws here.
			stream.Position = 0;
			// A Read that returns fewer than 8 bytes leaves the type Unknown, even when a two-byte
			// signature like BMP would match.
			if (stream.Read(bytes, 0, 8) == 8)
			{
				foreach (KeyValuePair<byte[], ImageEncodingType> pair in _magicNumbers)
				{
					bool isMatched = true;
					for (int j = 0; j < pair.Key.Length; j++)
					{
						if (bytes[j] != pair.Key[j])
						{
							isMatched = false;
							break;
						}
					}
					if (isMatched)
					{
						imageEncodingType = pair.Value;
						break;
					}
				}
			}
			//rewind the stream so we can access from the begining next time.
			stream.Position = 0;
			return imageEncodingType;
		}

		#endregion //Methods
	}
}
