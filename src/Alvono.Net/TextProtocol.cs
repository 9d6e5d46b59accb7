using System;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Net.Security;
using System.Diagnostics;
using System.Threading;

namespace Alvono.Net
{
	/// <summary>
	/// Part of Alvono.Net library.
	/// Represents a protocol that operates over a TCP/IP connection and transfers data in a local code page (text encoding of the current culture).
	/// </summary>
	public abstract class TextProtocol : TcpClient
	{
		private Encoding encoding;
		private TimeSpan commandDelay;
		private bool useSsl;
		private SslStream sslStream;
		private event EventHandler reportActivity;
		private bool isExecuting = false;

		/// <summary>
		/// Reads the responses of every command on the connection, so that lines it has buffered
		/// beyond one command's response are read by the next command.
		/// </summary>
		private StreamReader reader;

		
		/// <summary>
		/// Template to form protocol URL string.
		/// </summary>
		private const String UriTemplate = "{0}://{1}:{2}";

		
		/// <summary>
		/// Host name (or IP address) to connect to.
		/// </summary>
		private String hostName;

		/// <summary>
		/// TCP/IP port number to connect to.
		/// </summary>
		private int port;
		

		/// <summary>
		/// Must be overriden in derived classes.
		/// Protocol name to be shown in connection URL.
		/// It must consist of English lowercase charactes only.
		/// </summary>
		public abstract String Name
		{
			get;
		}

		/// <summary>
		/// Text encoding to use for transfering commands and responses
		/// </summary>
		public Encoding Encoding
		{
			get { return encoding; }
		}

		/// <summary>
		/// Minimum time interval between two commands sent to the server
		/// </summary>
		public TimeSpan CommandDelay
		{
			get { return commandDelay; }
		}


		/// <summary>
		/// Underlying stream object used to talk to the server.
		/// Can be SslStream or NetworkStream.
		/// </summary>
		protected Stream Stream
		{
			get { return UseSsl ? SslStream as Stream : this.GetStream(); }
		}
		
		/// <summary>
		/// Whether to use encryption while connecting to the server
		/// </summary>
		protected bool UseSsl
		{
			get { return useSsl; }
		}

		private SslStream SslStream
		{
			get { return sslStream; }
			set { this.sslStream = value; }
		}
		#region	Construction / destruction
		/// <summary>
		/// Initializes a new instance of TextProtocol.
		/// </summary>
		/// <param name="hostName">Host name (or IP address) to connect to.</param>
		/// <param name="port">TCP/IP port.</param>
		/// <param name="useSsl">Whether to use encryption while connecting to the server.</param>
		/// <param name="commandDelay">Minimum time interval between two commands sent to the server.</param>	
		public TextProtocol(string hostName, int port, bool useSsl, TimeSpan commandDelay)
			:base()
		{
			this.hostName = hostName;
			this.port = port;

			this.commandDelay = commandDelay;

			// Mono's default encoding is UTF-8 with a byte-order mark, which has no place on the wire.
			this.encoding = System.Text.Encoding.Default is UTF8Encoding ? new UTF8Encoding(false) : System.Text.Encoding.Default;

			this.useSsl = useSsl;
			Trace.WriteLine(String.Format("{0}: Using {1} encoding", this, encoding.EncodingName));
		}


		/// <summary>
		/// Destructor
		/// </summary>
		~TextProtocol()
		{
            try
            {
                Close();
            }
            catch { }
		}
		#endregion

		#region Base net protocol methods overriden
		/// <summary>
		/// Connects to the server and, when encryption is used, additionally authenticates SSL stream
		/// </summary>
		public virtual void Open()
		{
			Trace.WriteLine(String.Format("{0}: Connecting...", this));
			this.Connect(this.hostName, this.port);

			if (this.UseSsl)
			{
				this.SslStream = new SslStream(this.GetStream());
				this.SslStream.AuthenticateAsClient(this.hostName);
			}

			OnReportActivity();
			Trace.WriteLine(String.Format("{0}: Connected", this));
		}


		/// <summary>
		/// Closes the connection and reports activity
		/// </summary>
		public virtual new void Close()
		{
			Trace.WriteLine(String.Format("{0}: Closing...", this));
			base.Close();
			OnReportActivity();
			Trace.WriteLine(String.Format("{0}: Closed", this));
		}

		#endregion

		#region Data transfering methods
		/// <summary>
		/// Sends command to the server.
		/// Also calls Delay method if the command contains something
		/// and returns without waiting for any response.
		/// </summary>
		/// <param name="command">Command to be sent</param>
		protected void Send(ICommand command)
		{
			// To prevent sending empty lines
			if (command.Text.Length > 0)
			{
				Trace.WriteLine(String.Format("{0}< {1}", this, command.TraceText));
				StreamWriter writer = CreateWriter();
				writer.WriteLine(command.Text);
				writer.Flush();
				command.OnSend();

				OnReportActivity();

				if (this.CommandDelay > TimeSpan.Zero) Thread.Sleep(this.CommandDelay);
			}
		}


		/// <summary>
		/// Creates StreamWriter object associated with this text protocol.
		/// Derived classes should always use it instead of instantiating itthemselves.
		/// </summary>
		/// <returns>StreamWriter object</returns>
		protected StreamWriter CreateWriter()
		{
			StreamWriter writer = new StreamWriter(this.Stream, encoding, this.ReceiveBufferSize);
			writer.NewLine = "\r\n";
			return writer;
		}


		/// <summary>
		/// Sends the specified command to the server and waits for the specified response
		/// </summary>
		/// <param name="command">Command to be sent to the server</param>
		protected void Execute(ICommand command)
		{
			isExecuting = true;
			try
			{
				// Sending the command
				Send(command);

				// Receiving data
				if (this.reader == null) this.reader = new StreamReader(this.Stream, this.encoding, false, this.SendBufferSize);
				while (command.IsWaiting)
				{
					String line = this.reader.ReadLine();
					if (line == null) break;

					command.OnReceived(line);
					OnReportActivity();
				}			
				// Log the response to debug output
				foreach (string line in command.Response)
					Trace.WriteLine(String.Format("{0}> {1}", this, line));
				
				command.OnExecuted();
				OnReportActivity();
			}
			finally
			{
				isExecuting = false;
			}
		}

        
		#endregion

		#region General methods
		/// <summary>
		/// Raises ReportActivity event
		/// </summary>
		protected void OnReportActivity()
		{
			if (reportActivity != null) reportActivity(this, new EventArgs());
		}
		#endregion

		#region Overriden ToString method
		/// <summary>
		/// Internet address of the server
		/// </summary>
		/// <returns>A string that represents the current object.</returns>
		public override string ToString()
		{
			return String.Format(UriTemplate, Name, hostName, port);
		}
		#endregion

		#region Event handlers
		/// <summary>
		/// Raised when the protocol sends or receives data or sleeps waiting.
		/// The user may declare an event handler and reset idle timeout for the connection.
		/// </summary>
		public event EventHandler ReportActivity
		{
			add { this.reportActivity += value; }
			remove { this.reportActivity -= value; }
		}
		#endregion

		#region Properties
		public bool IsExecuting
		{
			get { return this.isExecuting; }
		}
		#endregion

	}
}
