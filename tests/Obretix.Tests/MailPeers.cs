using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Obretix.Tests
{
	public static class LocalEventLog
	{
		static LocalEventLog()
		{
			// Mono keeps event log entries only with a local store; a new folder a run
			string folder = Path.Combine(Path.GetTempPath(), "obretix-tests-" + Guid.NewGuid().ToString("N"));
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
		}

		public static void Use()
		{
		}
	}

	/// <summary>
	/// A mail server on loopback for the tests: it answers each connection on a thread of its own,
	/// keeps every line it was sent, and leaves the answers to POP3 and SMTP below.
	/// </summary>
	public abstract class LoopbackPeer
	{
		TcpListener listener;
		public ArrayList Received = ArrayList.Synchronized(new ArrayList());
		public int ReplyDelay = 0;
		public DateTime Opened, Closed, Ended; // the last connection's start, QUIT and end

		protected LoopbackPeer()
		{
			this.listener = new TcpListener(IPAddress.Loopback, 0);
			this.listener.Start();
			Thread thread = new Thread(new ThreadStart(this.Accept));
			thread.IsBackground = true;
			thread.Start();
		}

		public int Port
		{
			get { return ((IPEndPoint)this.listener.LocalEndpoint).Port; }
		}

		void Accept()
		{
			while (true)
			{
				TcpClient client = this.listener.AcceptTcpClient();
				Thread thread = new Thread(new ParameterizedThreadStart(this.Serve));
				thread.IsBackground = true;
				thread.Start(client);
			}
		}

		void Serve(object state)
		{
			TcpClient client = (TcpClient)state;
			NetworkStream stream = client.GetStream();
			this.Opened = DateTime.Now;
			Write(stream, Greeting);
			string line;
			while ((line = ReadLine(stream)) != null)
			{
				this.Received.Add(line);
				if (line == "QUIT") this.Closed = DateTime.Now;
				Thread.Sleep(this.ReplyDelay);
				string reply = Reply(line, stream);
				Write(stream, reply);
				if (line == "QUIT") break;
			}
			this.Ended = DateTime.Now;
			client.Close();
		}

		/// <summary>
		/// Reads a line byte by byte, so that it fails on a line that does not end in CR LF, and keeps
		/// every byte as one character (Latin-1), so that a byte-order mark shows.
		/// </summary>
		protected static string ReadLine(Stream stream)
		{
			MemoryStream line = new MemoryStream();
			int b;
			while ((b = stream.ReadByte()) >= 0)
			{
				if (b == '\n')
				{
					byte[] bytes = line.ToArray();
					if (bytes.Length == 0 || bytes[bytes.Length - 1] != '\r') throw new IOException("bare LF");
					return Encoding.GetEncoding(28591).GetString(bytes, 0, bytes.Length - 1);
				}
				line.WriteByte((byte)b);
			}
			return null;
		}

		/// <summary>
		/// Writes a reply a line at a time, so that a client that stops at the first line of a
		/// multi-line reply reads the rest as the next one.
		/// </summary>
		protected static void Write(Stream stream, string text)
		{
			foreach (string line in text.Split(new string[] { "\r\n" }, StringSplitOptions.None))
			{
				byte[] bytes = Encoding.UTF8.GetBytes(line + "\r\n");
				stream.Write(bytes, 0, bytes.Length);
				Thread.Sleep(20);
			}
		}

		protected abstract string Greeting { get; }

		protected abstract string Reply(string line, Stream stream);
	}

	public class Pop3Peer : LoopbackPeer
	{
		public ArrayList Messages = ArrayList.Synchronized(new ArrayList());
		public ArrayList Deleted = new ArrayList();
		public string Password = "secret";
		ArrayList marked = new ArrayList();

		protected override string Greeting
		{
			get { return "+OK ready"; }
		}

		protected override string Reply(string line, Stream stream)
		{
			string[] words = line.Split(' ');
			switch (words[0])
			{
				case "PASS":
					return words[1] == this.Password ? "+OK logged in" : "-ERR [AUTH] Authentication failed.";
				case "STAT":
					// messages marked for deletion are not counted
					int size = 0;
					foreach (string message in this.Messages) size += message.Length;
					foreach (string message in this.marked) size -= message.Length;
					return String.Format("+OK {0} {1}", this.Messages.Count - this.marked.Count, size);
				case "UIDL":
					return String.Format("+OK {0} uid-{1}", words[1], this.Messages[int.Parse(words[1]) - 1].GetHashCode());
				case "RETR":
					string text = (string)this.Messages[int.Parse(words[1]) - 1];
					return "+OK\r\n" + text.Replace("\r\n.", "\r\n..") + ".";
				case "DELE":
					this.marked.Add(this.Messages[int.Parse(words[1]) - 1]);
					return "+OK";
				case "QUIT":
					foreach (string message in this.marked)
					{
						this.Messages.Remove(message);
						this.Deleted.Add(message);
					}
					this.marked.Clear();
					return "+OK bye";
				default:
					return "+OK";
			}
		}
	}

	public class SmtpPeer : LoopbackPeer
	{
		public ArrayList Messages = ArrayList.Synchronized(new ArrayList());
		public string RefusedRecipient = "refused@example.com";
		public string RefusedSender = null;
		public string GreetingText = "220 peer ready";
		int authStep = 0;

		protected override string Greeting
		{
			get { return this.GreetingText; }
		}

		protected override string Reply(string line, Stream stream)
		{
			if (line.StartsWith("EHLO")) return "250-peer\r\n250-SIZE 1000000\r\n250 AUTH LOGIN";
			if (line == "AUTH LOGIN" || this.authStep > 0)
			{
				this.authStep = (this.authStep + 1) % 3;
				return this.authStep > 0 ? "334 go on" : "235 Authenticated";
			}
			if (line.StartsWith("RCPT") && line.IndexOf(this.RefusedRecipient) >= 0) return "550 5.1.1 No such user";
			if (line.StartsWith("MAIL") && this.RefusedSender != null && line.IndexOf(this.RefusedSender) >= 0) return "550 5.7.1 Sender refused";
			if (line == "DATA")
			{
				Write(stream, "354 go ahead");
				StringBuilder data = new StringBuilder();
				string text;
				while ((text = ReadLine(stream)) != ".")
				{
					data.Append(text + "\r\n");
				}
				this.Messages.Add(data.ToString());
				return "250 2.0.0 queued as " + this.Messages.Count;
			}
			return line == "QUIT" ? "221 bye" : "250 OK";
		}
	}
}
