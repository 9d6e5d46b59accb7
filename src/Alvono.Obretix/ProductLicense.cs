/*
 * Finds and installs the license key file for this product, named as ProductId in braces plus
 * ".vmi". The file lives under Common Files\<folder>\PID, reached through the special folder on
 * the local machine and through the c$ share on a remote one. The constructor loads the first file
 * it finds. IsAvailable only means a file was found, while IsValid also needs a valid license for
 * ProductId.
 */
using System;
using System.IO;
using System.Collections;
using Alvono.Licensing.VMI;

namespace Alvono.Obretix
{
	public class ProductLicense
	{

		private const string CommonFolder = "Alvono Software";
		private const string LegacyCommonFolder = "Virtual Moon Shared";
		private const string PIDFolder = "PID";
		
		public static Guid ProductId = new Guid(0x693D722, 0x25A1, 0x4DD6, 0x8E, 0x23, 0xAF, 0xC4, 0x5C, 0x9E, 0xBB, 0x43);
		
		private License details;
		private string fileName;
		private string folder;
		
		public ProductLicense(HostName hostName)
		{
			if (hostName.IsLocal)
			{
				folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
			}
			else
			{
				folder = string.Format(@"\\{0}\c$\Program Files\Common Files", hostName);
			}
			
			Load();
		}

		public void Install(string fileName)
		{
			License license = new License(fileName);
			if (license.IsValid)
			{
				string directory = Path.Combine(Path.Combine(folder, CommonFolder), PIDFolder);
				// CreateDirectory does nothing when the folder already exists, and the copy
				// replaces any earlier key file.
				Directory.CreateDirectory(directory);
				
				string destPath = Path.Combine(directory, KeyFileName);
				File.Copy(fileName, destPath, true);
				details = license;
				this.fileName = fileName;
			}
			else
			{
				// An invalid license is never copied, and it leaves the current details unchanged.
				throw new ApplicationException(string.Format("License key {0} is invalid or expired.", fileName));
			}
		}

		public void Uninstall()
		{
			if (IsAvailable)
			{
				File.Delete(fileName);
				details = null;
			}
		}

		private void Load()
		{
			ArrayList locations = new ArrayList();
			locations.Add(Path.Combine(Path.Combine(folder, CommonFolder), PIDFolder));
			locations.Add(Path.Combine(Path.Combine(folder, LegacyCommonFolder), PIDFolder));

			// The current folder is checked before the legacy one, and the loop stops once a file
			// has been loaded.
			for (int i = 0; details == null && i < locations.Count; ++i)
			{
				string path = Path.Combine((string) locations[i], KeyFileName);
				if (File.Exists(path))
				{			
					details = new License(path);
					fileName = path;
				}
			}
		}

		public bool IsAvailable
		{
			get
			{
				return details != null;
			}
		}


		public bool IsValid
		{		
			get	
			{
				return details != null && details.IsValid && details.ProductId == ProductId;
			}
		}

		public License Details
		{
			get	
			{
				return details;
			}
		}

		private string FileName
		{
			get	
			{
				return fileName;
			}
		}

		private string KeyFileName
		{
			get	
			{
				return ProductId.ToString("B") + ".vmi";
			}
		}
	}
}
