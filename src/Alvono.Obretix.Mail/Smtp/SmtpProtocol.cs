/*
 * Speaks SMTP on top of TextProtocol. Open reads the greeting and greets with HELO, or with EHLO
 * and AUTH LOGIN when the account has a login. Send walks MAIL FROM, RCPT TO and DATA, writes the
 * route lines before the message, dot-stuffs its lines and returns the server's final reply.
 * Replies are read whole, continuation lines included, and SMTPStatus parses the last line; a
 * negative reply throws ProtocolException. Close sends QUIT and closes the connection.
 */
using System;
using System.IO;
using Alvono.Net;
using Alvono.Security;
using Alvono.Obretix.Mail;

namespace Alvono.Mail.Smtp {
	public interface ISmtpSettings : ICredentials {
		#region Properties

		string Host { get; }

		int Port { get; }

		bool UseSsl { get; }

		#endregion
	}

	#region SmtpCommand

	public class SmtpCommand : Command {
		#region Members

		private string traceText;

		private string last;

		#endregion
		#region Constructors

		public SmtpCommand(TextProtocol protocol, string text, string traceText) : base(protocol, text) {
			this.traceText = traceText;
		}

		public SmtpCommand(TextProtocol protocol, string text) : this(protocol, text, text) {
		}

		#endregion

		#region Functions

		public override void OnReceived(string line) {
			AppendResponse(line);
			last = line;
		}

		public override void OnExecuted() {
			if (last == null) {
				throw new ProtocolException("Connection closed before the reply.", Protocol);
			}
			SMTPStatus status = new SMTPStatus();
			status.Load(last);
			if (!status.Positive) {
				throw new ProtocolException(String.Join(" ", Response), Protocol);
			}
		}

		#endregion

		#region Properties

		/// <summary>
		/// Waits until a line without "-" after its code ends the reply.
		/// </summary>
		public override bool IsWaiting {
			get { return last == null || (last.Length > 3 && last[3] == '-'); }
		}

		public override string TraceText {
			get { return traceText; }
		}

		/// <summary>
		/// The last line of the reply.
		/// </summary>
		public string Reply {
			get { return last; }
		}

		#endregion
	}

	#endregion
	#region SmtpProtocol

	public class SmtpProtocol : TextProtocol {
		#region Members

		private ICredentials credentials;

		#endregion
		#region Constructors

		public SmtpProtocol(ISmtpSettings settings, TimeSpan commandDelay) : base(settings.Host, settings.Port, settings.UseSsl, commandDelay) {
			this.credentials = settings;
		}

		#endregion

		#region Functions

		public override void Open() {
			base.Open();
			Execute(String.Empty);

			if (credentials.Login == null || credentials.Login.Length == 0) {
				Execute("HELO " + System.Net.Dns.GetHostName());
			}
			else {
				Execute("EHLO " + System.Net.Dns.GetHostName());
				Execute("AUTH LOGIN");
				Execute(new SmtpCommand(this, Base64(credentials.Login), "****"));
				Execute(new SmtpCommand(this, Base64(credentials.Password), "****"));
			}
		}

		public override void Close() {
			try {
				if (Connected) {
					Execute("QUIT");
				}
			}
			finally {
				base.Close();
			}
		}

		/// <summary>
		/// Sends one message to one recipient; from is a bare address or "&lt;&gt;".
		/// </summary>
		/// <returns>The server's reply to the end of the data.</returns>
		public string Send(string from, string to, string[] routeInfo, Stream data) {
			Execute(String.Format("MAIL FROM:{0}", from.StartsWith("<") ? from : "<" + from + ">"));
			Execute(String.Format("RCPT TO:<{0}>", to));
			Execute("DATA");

			StreamWriter writer = CreateWriter();
			if (routeInfo != null) {
				foreach (string line in routeInfo) {
					writer.WriteLine(line);
				}
			}

			StreamReader reader = new StreamReader(data, Encoding);
			string text;
			while ((text = reader.ReadLine()) != null) {
				writer.WriteLine(text.StartsWith(".") ? "." + text : text);
			}
			writer.Flush();

			return Execute(".");
		}

		private string Execute(string text) {
			SmtpCommand command = new SmtpCommand(this, text);
			Execute(command);
			return command.Reply;
		}

		private string Base64(string text) {
			return Convert.ToBase64String(Encoding.GetBytes(text));
		}

		#endregion

		#region Properties

		public override string Name {
			get { return "smtp"; }
		}

		#endregion
	}

	#endregion
}
