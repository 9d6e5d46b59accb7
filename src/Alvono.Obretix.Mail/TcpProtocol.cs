/*
 * Runs a line-based text dialogue with a server over a TcpClient. Login connects to the stored
 * host and port and reads the greeting. SendCommand writes a line ending in CR LF, polls Read
 * until a non-empty line that is not a continuation line arrives, and hands that line to the
 * Status object that a subclass installs. Read waits for data by polling, and Response pulls
 * the data byte by byte up to a carriage return. GetErrorDescription turns a Winsock error
 * number into readable text.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;

namespace Alvono.Obretix.Mail {
	#region TcpProtocolException

	public class TcpProtocolException : ApplicationException {
		#region Constructors

		public TcpProtocolException(string message, Exception innerException) : base(message, innerException) {
		}

		public TcpProtocolException(string message) : base(message) {
		}

		#endregion
	}

	#endregion
	#region TcpStatus

	/// <summary>
	/// Holds the last parsed server reply. Subclasses fill the fields in Load, and
	/// TcpProtocol.SendCommand calls Load with each reply line.
	/// </summary>
	public abstract class TcpStatus {
		#region Members

		protected bool positive = true;

		protected string message = "";

		protected string text = "";

		protected int code;

		#endregion
		#region Constructors

		protected TcpStatus() {
		}

		#endregion

		#region Functions

		public abstract void Load(string Text);

		#endregion

		#region Properties

		public bool IsNegative {
			get { return !positive; }
		}

		public bool Positive {
			get { return positive; }
		}

		public int Code {
			get { return code; }
		}

		public string Message {
			get { return message; }
		}

		public string Text {
			get { return text; }
		}

		#endregion
	}

	#endregion
	#region TcpProtocol

	public class TcpProtocol : TcpClient {
		#region Members

		/// <summary>
		/// Number of seconds Read keeps waiting for the first byte of a reply before it throws.
		/// </summary>
		public const int ReadTimeOut = 180;

		/// <summary>
		/// Only subclasses set this, once their own handshake succeeds.
		/// </summary>
		protected bool loggedIn;

		private string hostName;

		private int servicePort;

		protected TcpStatus status;

		#endregion
		#region Functions

		#region Functions:Winsock error decoding

		/// <summary>
		/// Maps a Winsock error number, such as SocketException.ErrorCode, to English text; an
		/// unknown number like 99 gives "Error code: 99".
		/// </summary>
		public static string GetErrorDescription(int ErrorCode) {
			switch (ErrorCode) {
				// WinSock Error Codes
				#region WinSock Error Codes
				case 10013:
					return "Permission denied";
				case 10048:
					return "Address already in use";
				case 10049:
					return "Cannot assign requested address";
				case 10047:
					return "Address family not supported by protocol family";
				case 10037:
					return "Operation already in progress";
				case 10053:
					return "Software caused connection abort";
				case 10061:
					return "Connection refused";
				case 10054:
					return "Connection reset by peer";
				case 10039:
					return "Destination address required";
				case 10014:
					return "Bad address";
				case 10064:
					return "Host is down";
				case 10065:
					return "No route to host";
				case 10036:
					return "Operation now in progress";
				case 10004:
					return "Interupted function call";
				case 10022:
					return "Invalid argument";
				case 10056:
					return "Socket is already connected";
				case 10024:
					return "Too many open files";
				case 10040:
					return "Message too long";
				case 10050:
					return "Network is down";
				case 10052:
					return "Network dropped connection on reset";
				case 10051:
					return "Network is unreachable";
				case 10055:
					return "No buffer space available";
				case 10042:
					return "Bad protocol option";
				case 10057:
					return "Socket is not connected";
				case 10038:
					return "Socket operation on nonsocket";
				case 10045:
					return "Operation not supported";
				case 10046:
					return "Protocol family not supported";
				case 10067:
					return "Too many processes";
				case 10043:
					return "Protocol not supported";
				case 10041:
					return "Protocol wrong type for socket";
				case 10058:
					return "Cannot send after socket shutdown";
				case 10044:
					return "Socket type not supported";
				case 10060:
					return "Connection timed out";
				case 10109:
					return "Class type not found";
				case 10035:
					return "Resource temporary unavailable";
				case 11001:
					return "Host not found";
				case 10093:
					return "Successful WSAStartup not yet performed";
				case 11004:
					return "Valid name, no data record of requested type";
				case 11003:
					return "This is a nonrecoverable error";
				case 10091:
					return "Network subsystem is unavailable";
				case 11002:
					return "Nonauthoritative host not found";
				case 10092:
					return "Winsock.dll version out of range";
				case 10101:
					return "Graceful shutdown in progress";
				#endregion
				// Unknown Error Code
				default:
					return string.Format("Error code: {0}", ErrorCode);
			}
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Only stores the target; no connection is made until Login.
		/// </summary>
		public TcpProtocol(string hostName, int servicePort) {
			this.hostName = hostName;
			this.servicePort = servicePort;
		}

		#endregion
		#region Functions:Protocol

		public virtual void Login() {
			// The greeting is consumed here, with its continuation lines ("220-..."), so the first
			// command's reply is not mistaken for it; it is read but never passed to Status.
			Connect(HostName, ServicePort);
			string Greeting;
			do {
				Greeting = Read();
			} while (Greeting.Length > 3 && Greeting[3] == '-');
		}

		public virtual void Logout() {
			Close();
		}

		#endregion
		#region Functions:Protocol IO

		/// <summary>
		/// Reads one byte at a time, so nothing past the line end is taken from the stream. A
		/// carriage return ends the line, and the next byte, expected to be the line feed, is read
		/// and dropped, so "250 OK\r\n" gives "250 OK". Returns an empty string when no data is
		/// waiting on entry.
		/// </summary>
		public string Response() {
			string Line = "";
			byte[] InByte = new byte[1];
			int BytesRead;
			NetworkStream Stream = GetStream();

			if (!EOF()) {
				do {
					BytesRead = Stream.Read(InByte, 0, InByte.Length);
					if (BytesRead>0) {
						if (InByte[0] == 13) {						// New line cause line-feed is saved by server
							BytesRead = Stream.Read(InByte, 0, InByte.Length);
							return Line;						// Exit the "while" loop
						} 
						else {
							Line += TransportEncoding.GetString(InByte);
						}
					}
				} while (BytesRead>0);
			}
			return Line;
		}

		/// <summary>
		/// check for end of file
		/// </summary>
		public bool EOF() {
			return !(GetStream().DataAvailable);
		}

		public string Read() {
			DateTime TimeOut = DateTime.Now.AddSeconds(ReadTimeOut);
			// Polls every 100 ms because DataAvailable does not block, giving up after ReadTimeOut
			// seconds.
			while (EOF() && (DateTime.Now < TimeOut)) {
				Thread.Sleep(100);
			}
			if (EOF()) {
				throw new TcpProtocolException("Waiting for server response timed out.");
			}
			return Response();
		}

		public void Write(string Text) {
			byte[] Buffer = TransportEncoding.GetBytes(Text);
			NetworkStream Stream = GetStream();
			Stream.Write(Buffer, 0, Buffer.Length);
		}

		public void WriteLine(string Text) {
			// Protocol lines must end in CR LF; every command is sent through here.
			Write(Text + "\r\n");
		}

		#endregion
		#region Functions:Send command

		public void SendCommand(string Command, string TraceCommand) {
			string Response;

			WriteLine(Command);
			Thread.Sleep(100);
			// Empty lines are skipped, and so are the continuation lines of a multi-line reply
			// ("250-..."): its last line is the one taken.
			do {
				Response = Read();
			} while (Response == "" || (Response.Length > 3 && Response[3] == '-'));
			// Status is null in the base class, so replies are parsed only when a subclass has set
			// one.
			if (Status != null) {
				Status.Load(Response);
			}
		}

		public void SendCommand(string Command) {
			SendCommand(Command, Command);
		}

		#endregion

		#endregion
		#region Properties

		public bool LoggedIn {
			get { return loggedIn; }
		}

		public string HostName {
			get { return hostName; }
		}

		public int ServicePort {
			get { return servicePort; }
		}

		public TcpStatus Status {
			get { return status; }
		}

		/// <summary>
		/// The machine's default code page, used both to encode commands and to decode replies;
		/// where that is UTF-8 (Mono), without the byte-order mark that a writer would put on the wire.
		/// </summary>
		public Encoding TransportEncoding {
			get { return System.Text.Encoding.Default is UTF8Encoding ? new UTF8Encoding(false) : System.Text.Encoding.Default; }
		}

		#endregion
	}

	#endregion
}
