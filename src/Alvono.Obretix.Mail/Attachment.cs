/*
 * Represents a file attachment as Content whose bytes live in a MemoryStream, defaulting to
 * application/octet-stream with Base64 encoding. Mime lists the content type strings the library
 * uses.
 */
using System.IO;

namespace Alvono.Obretix.Mail {
	public class Attachment : Content {
		#region Members

		public string FileName;

		private MemoryStream data;

		#endregion
		#region Constructors

		public Attachment() {
			Type = Mime.ApplicationOctetStream;
			TransferEncoding = EncodingType.Base64;

			data = new MemoryStream();
		}

		~Attachment() {
			data = null;
		}

		#endregion
		#region Functions

		public void Load(string fileName) {
			// FileShare.Read lets other readers keep the file open while it is copied.
			FileStream Stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
			Load (Stream);
			Stream.Close();
		}

		/// <summary>
		/// Each call replaces Data with a new stream filled to the end of the source. Its position
		/// is left at the end, so readers must seek to zero first.
		/// </summary>
		public void Load(Stream stream) {
			const int BlockSize = 1024*4;
			byte[] Buffer = new byte[BlockSize];
			int Read = 0;
	
			data = new MemoryStream();

			do {
				Read = stream.Read(Buffer, 0, Buffer.Length);
				if (Read > 0) {
					data.Write(Buffer, 0, Read);
				}
			} while (Read > 0);
		}

		#endregion
		#region Properties

		public MemoryStream Data {
			get { return data; }
		}

		#endregion
	}

	public class Mime {
		#region Constants

		public const string TextPlain = "text/plain";

		public const string TextHtml = "text/html";

		public const string MultipartMixed = "multipart/mixed";

		public const string MultipartAlternative = "multipart/alternative";

		public const string ApplicationOctetStream = "application/octet-stream";

		#endregion
	}

}
