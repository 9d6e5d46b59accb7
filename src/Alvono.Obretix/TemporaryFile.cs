/*
 * Wraps a unique empty file from Path.GetTempFileName, held open for read/write while others may
 * read it. Close and Open let the same file be reopened. CleanUp closes and deletes the file and
 * ignores any error, and the finalizer calls it.
 */
using System;
using System.IO;

namespace Alvono.Obretix
{
	public class TemporaryFile
	{
		private string fileName;
		private FileStream stream;
		
		public string FileName 
		{
			get 
			{
				return fileName;
			}
		}
		
		public FileStream Stream 
		{
			get 
			{
				return stream;
			}
		}

		public TemporaryFile()
		{
			fileName = Path.GetTempFileName();
			Open();
		}

		public void Close()
		{
			stream.Close();
		}

		public void Open()
		{
			stream = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);			
		}

		~TemporaryFile()
		{
			CleanUp();
		}

		public void CleanUp()
		{
			try
			{
				Close();
				if (File.Exists(fileName))
				{
					File.Delete(fileName);
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
