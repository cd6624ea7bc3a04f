namespace Alnonex.Gavia
{
	using System.Text;
	using System.Collections.Generic;

	/// <summary>
	/// This class is used to inform the user, which ExtractionMethods in the Gavia 
	/// training file disappeared in the upgrade to a new Gavia version. This happens
	/// if obsolete method versions are removed whenever a major Taldetro version is rolled out.
	/// </summary>
	public class VersionUpgradeInfo
	{
		private List<MethodVersionInfo>		_versionInfos;


		/// <summary>
		/// Initializes a new instance of the <see cref="VersionUpgradeInfo"/> class.
		/// </summary>
		/// <param name="oldVersion">The old version.</param>
		/// <param name="newVersion">The new version.</param>
		public VersionUpgradeInfo(string oldVersion, string newVersion)
		{
			this.OldVersion		= oldVersion;
			this.NewVersion		= newVersion;
			_versionInfos		= new List<MethodVersionInfo>();
		}


		/// <summary>
		/// Gets the old version.
		/// </summary>
		/// <value>The old version.</value>
		public string OldVersion
		{
		 	get;
			private set;
		}


		/// <summary>
		/// Gets the new version.
		/// </summary>
		/// <value>The new version.</value>
		public string NewVersion
		{
		 	get;
			private set;
		}


		/// <summary>
		/// Gets a comma separated list of all disappeared extraction methods.
		/// </summary>
		/// <value>The method list.</value>
		public string MethodList
		{
			get
			{
				StringBuilder builder = new StringBuilder();
				foreach (MethodVersionInfo item in _versionInfos)
				{
					// The separator goes only before the second and later names, giving "A, B, C".
					// An empty list gives an empty string.
					if (builder.Length > 0) { builder.Append(", "); }
					builder.Append(item.Name);
				}
				return builder.ToString();
			}
		}


		/// <summary>
		/// Gets the version infos.
		/// </summary>
		/// <value>The version infos.</value>
		public List<MethodVersionInfo> VersionInfos
		{
		 	get
			{
				// Returns the internal list, so items added through it also appear in MethodList.
				return _versionInfos;
			}
		}


		/// <summary>
		/// Adds the version info.
		/// </summary>
		/// <param name="newVersionInfo">The new version info.</param>
		public void AddVersionInfo(MethodVersionInfo newVersionInfo)
		{
			// Entries keep insertion order, duplicates included, and MethodList lists them in that
			// order.
			_versionInfos.Add(newVersionInfo);
		}
	}
}
