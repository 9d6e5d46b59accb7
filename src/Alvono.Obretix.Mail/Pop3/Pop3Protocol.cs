/*
 * Speaks POP3 on top of TextProtocol. Open reads the greeting and logs in with USER and PASS; Count
 * and Size ask STAT anew on each read; messages are numbered from 0 here and from 1 on the wire.
 * SaveMessage copies a RETR reply to a stream, dot-unstuffed, in CR LF lines and without the final
 * ".". A "-ERR" reply throws ProtocolException. Close sends QUIT, so the server deletes what DELE
 * marked, then closes the connection.
 */
using System;
using System.IO;
using Alvono.Net;
using Alvono.Security;

namespace Alvono.Mail.Pop3 {
	public interface IPop3Settings {
		#region Properties

		string Host { get; }

		int Port { get; }

		bool UseSsl { get; }

		ICredentials Credentials { get; }

		#endregion
	}

	public class Pop3MessageData : IMessageData {
		#region Members

		private string id;

		#endregion
		#region Constructors

		public Pop3MessageData(string id) {
			this.id = id;
		}

		#endregion

		#region Properties

		public string Id {
			get { return id; }
		}

		#endregion
	}

	#region Pop3Command

	public class Pop3Command : Command {
		#region Members

		private string traceText;

		/// <summary>
		/// Receives the lines of a multi-line reply; null for a one-line reply.
		/// </summary>
		private Stream output;

		private bool completed = false;

		#endregion
		#region Constructors

		public Pop3Command(TextProtocol protocol, string text, string traceText, Stream output) : base(protocol, text) {
			this.traceText = traceText;
			this.output = output;
		}

		public Pop3Command(TextProtocol protocol, string text) : this(protocol, text, text, null) {
		}

		#endregion

		#region Functions

		public override void OnReceived(string line) {
			if (base.IsWaiting) {
				AppendResponse(line);
				completed = output == null || !line.StartsWith("+OK");
			}
			else if (line == ".") {
				completed = true;
			}
			else {
				if (line.StartsWith(".")) {
					line = line.Substring(1);
				}
				byte[] buffer = Protocol.Encoding.GetBytes(line + "\r\n");
				output.Write(buffer, 0, buffer.Length);
			}
		}

		public override void OnExecuted() {
			if (base.IsWaiting) {
				throw new ProtocolException("Connection closed before the reply.", Protocol);
			}
			if (!Status.StartsWith("+OK")) {
				throw new ProtocolException(Status, Protocol);
			}
		}

		#endregion

		#region Properties

		public override bool IsWaiting {
			get { return !completed; }
		}

		public override string TraceText {
			get { return traceText; }
		}

		/// <summary>
		/// The first line of the reply.
		/// </summary>
		public string Status {
			get { return Response[0]; }
		}

		#endregion
	}

	#endregion
	#region Pop3Protocol

	public class Pop3Protocol : TextProtocol {
		#region Members

		private ICredentials credentials;

		#endregion
		#region Constructors

		public Pop3Protocol(IPop3Settings settings, TimeSpan commandDelay) : base(settings.Host, settings.Port, settings.UseSsl, commandDelay) {
			this.credentials = settings.Credentials;
		}

		#endregion

		#region Functions

		public override void Open() {
			base.Open();
			Execute(new Pop3Command(this, String.Empty));
			Execute(new Pop3Command(this, "USER " + credentials.Login));
			Execute(new Pop3Command(this, "PASS " + credentials.Password, "PASS ****", null));
		}

		public override void Close() {
			try {
				if (Connected) {
					Execute(new Pop3Command(this, "QUIT"));
				}
			}
			finally {
				base.Close();
			}
		}

		public IMessageData GetMessageData(int index) {
			// "+OK 1 uid": the identifier is the third word
			string[] words = Execute(String.Format("UIDL {0}", index + 1));
			return new Pop3MessageData(words[2]);
		}

		public void SaveMessage(int index, Stream stream) {
			string text = String.Format("RETR {0}", index + 1);
			Execute(new Pop3Command(this, text, text, stream));
		}

		public void DeleteMessage(int index) {
			Execute(String.Format("DELE {0}", index + 1));
		}

		public void KeepAlive() {
			Execute("NOOP");
		}

		/// <summary>
		/// Sends a one-line command and returns the words of its reply.
		/// </summary>
		private string[] Execute(string text) {
			Pop3Command command = new Pop3Command(this, text);
			Execute(command);
			return command.Status.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		}

		#endregion

		#region Properties

		public override string Name {
			get { return "pop3"; }
		}

		/// <summary>
		/// Number of messages in the mailbox, from STAT ("+OK count size").
		/// </summary>
		public int Count {
			get { return int.Parse(Execute("STAT")[1]); }
		}

		/// <summary>
		/// Size of the mailbox in bytes, from STAT.
		/// </summary>
		public long Size {
			get { return long.Parse(Execute("STAT")[2]); }
		}

		#endregion
	}

	#endregion
}
