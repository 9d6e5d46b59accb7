/*
 * Speaks SMTP on top of TcpProtocol. SMTPStatus parses each reply code, Login sends HELO, Send
 * walks MAIL FROM, RCPT TO and DATA for one recipient, and Logout sends QUIT. Each step checks
 * Status.Positive after SendCommand and throws SMTPProtocolException on a negative reply.
 */
using System.IO;

namespace Alvono.Obretix.Mail {
	#region SMTPProtocolException

	public class SMTPProtocolException : TcpProtocolException {
		#region Constructors

		public SMTPProtocolException(string message) : base(message) {
		}

		#endregion
	}

	#endregion
	#region SMTPProtocolFatalException

	public class SMTPProtocolFatalException : SMTPProtocolException {
		#region Constructors

		public SMTPProtocolFatalException(string message) : base(message) {
		}

		#endregion
	}

	#endregion

	#region SMTPStatus

	public class SMTPStatus : TcpStatus {
		#region Functions

		/// <summary>
		/// Parses status response and loads this class
		/// </summary>
		public override void Load(string Text) {
			// The first three characters must be the numeric code, or the whole reply becomes the
			// exception message. Codes below 400 count as positive, so 250 and 354 pass while 450
			// and 550 fail. The message starts at index 4, after the code and its separator.
			text = Text;
			try {
				code = int.Parse(Text.Substring(0, 3));
			} 
			catch {
				throw new SMTPProtocolException(Text);
			}
			positive = (Code / 100) < 4;
			message = Text.Length > 4 ? Text.Substring(4) : "";
		}

		#endregion
	}

	#endregion
	#region SMTPProtocol

	public class SMTPProtocol : TcpProtocol {
		#region Constants

		public const int DefaultPort = 25;

		/// <summary>
		/// buffer size for blocks of data when mail send
		/// </summary>
		private const int BufferSize = 4*1024;

		#endregion

		#region Constructors

		public SMTPProtocol(string hostName, int servicePort) : base(hostName, servicePort) {
			status = new SMTPStatus();
		}

		public SMTPProtocol(string hostName) : this(hostName, DefaultPort) {
		}

		#endregion
		#region Functions

		public override void Login() {
			if (LoggedIn) {
				Logout();
			}

			base.Login();

			// Uses the local machine name from DNS as the HELO argument.
			SendCommand(string.Format("HELO {0}", System.Net.Dns.GetHostName()));
			if (! Status.Positive) {
				base.Logout();
				throw new SMTPProtocolException(Status.Message);
			}

			loggedIn = true;
		}

		public override void Logout() {
			if (LoggedIn) {
				SendCommand("QUIT");

				base.Logout();
				
				loggedIn = false;
			}
		}

		public void Send(Header Header, string From, string To, string[] AddHeader, Stream MessageData) {
			System.Text.StringBuilder nonPositive = new System.Text.StringBuilder();

			// From and To are inserted verbatim, so callers supply any angle brackets. On refusal,
			// Send retries with the null sender <> and then with the recipient as sender,
			// collecting the refusals as #1, #2 and #3 in the final exception.
			SendCommand(string.Format("MAIL FROM: {0}", From));
			if (! Status.Positive) {
				nonPositive.AppendFormat("#1 '{0}' ", Status.Message);

				SendCommand("MAIL FROM:<>");
				if (! Status.Positive) {
					nonPositive.AppendFormat("#2 '{0}' ", Status.Message);

					SendCommand(string.Format("MAIL FROM: {0}", To));
					if (! Status.Positive) {
						nonPositive.AppendFormat("#3 '{0}' ", Status.Message);
						throw new SMTPProtocolException(string.Format("Server rejects MAIL FROM command. From = '{0}', To = '{1}'. {2}", From, To, nonPositive.ToString()));
					}
				}
			}

			SendCommand(string.Format("RCPT TO: {0}", To));
			if (! Status.Positive) {
				throw new SMTPProtocolException(Status.Message);
			}

			SendCommand("DATA");
			if (! Status.Positive) {
				throw new SMTPProtocolException(Status.Message);
			}

			char[] Buffer = new char[BufferSize];
			StreamReader S = new StreamReader(MessageData, TransportEncoding);
			StreamWriter R = new StreamWriter(GetStream(), TransportEncoding);
			R.NewLine = "\r\n";

			if (AddHeader != null) {
				foreach(string header in AddHeader) {
					R.WriteLine(header);
				}
			}

			// A line that starts with "." gets another one (dot-stuffing), so that no line of the data
			// ends it early.
			int BytesRead = 0;
			bool LineStart = true;
			do {
				BytesRead = S.Read(Buffer, 0, Buffer.Length);
				for (int i = 0; i < BytesRead; i++) {
					if (LineStart && Buffer[i] == '.') {
						R.Write('.');
					}
					R.Write(Buffer[i]);
					LineStart = Buffer[i] == '\n';
				}
			} while(BytesRead > 0);
			// Data that does not end with a line break gets one, so that the "." stands on its own
			// line; flushing before the terminator puts all buffered text on the socket ahead of it.
			if (! LineStart) {
				R.WriteLine();
			}
			R.Flush();
			SendCommand(".");
			if (! Status.Positive) {
				throw new SMTPProtocolException(Status.Message);
			}
		}

		#endregion
	}

	#endregion
}
