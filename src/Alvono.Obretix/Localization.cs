using System.IO;
using System.Resources;

namespace Alvono.Obretix
{
	/// <summary>
	/// Localization takes care of string translation
	/// </summary>
	public class Localization
	{
		private ResourceManager res;
		
		public string ResourcePath
		{
			get
			{
				return Path.GetDirectoryName(this.GetType().Assembly.Location);
			}
		}
		
		/// <summary>
		/// Translate strings identified by name key to the current culture language
		/// </summary>
		public string this[string Name]
		{
			get
			{
				string localizedString = res.GetString(Name);
				res.ReleaseAllResources();  //force re-cache
				return localizedString;
			}
		}
		
		public Localization(string ApplicationCode)
		{
			//don't cache it, since it can be changed on the fly and the new resources will be loaded if GetString is called again
			res = ResourceManager.CreateFileBasedResourceManager(ApplicationCode, ResourcePath, null); 
		}
	}
}
