/*
 * Exercises the library's public calls, over loopback sockets or with in-memory data. It covers a
 * line-protocol client reading replies that arrive together, and the older SMTP client's sending,
 * sender fallback and multi-line replies. It also covers header and address parsing,
 * quoted-printable encoding, nested contents, attachments, and the hex, bounded-table, registry
 * and XML helpers. The network tests each open their own listener or peer on a port the system
 * picks.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Alvono.Obretix.Mail;
using Alvono.Obretix.Utility;
using Microsoft.Win32;
using Xunit;

namespace Obretix.Tests
{
	/// <summary>
	/// The public calls of the mail library (004) and the utilities (002).
	/// </summary>
	public class LibraryTests
	{
		#region 001: the line protocol

		/// <summary>
		/// Adds only a way to read one response without sending anything, so a test can drive the
		/// receive side on its own.
		/// </summary>
		class LineClient : Alvono.Net.TextProtocol
		{
			public LineClient(int port) : base("127.0.0.1", port, false, TimeSpan.Zero)
			{
			}

			public override string Name
			{
				get { return "line"; }
			}

			public string ReadResponse()
			{
				// The test relies on Execute with an empty command yielding the next received line
				// as the first response entry.
				Alvono.Net.Command command = new Alvono.Net.Command(this, "");
				Execute(command);
				return command.Response[0];
			}
		}

		[Fact]
		public void LinesThatArriveTogetherAreReadByOneCommandEach()
		{
			// Port 0 lets the system choose a free port, which is read back from LocalEndpoint
			// when the client is built.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			LineClient client = new LineClient(((IPEndPoint)listener.LocalEndpoint).Port);
			// If the second line is never delivered, the read fails after five seconds instead of
			// hanging the run.
			client.ReceiveTimeout = 5000;
			client.Open();
			TcpClient server = listener.AcceptTcpClient();
			// Both lines go out in one write, so the client must split them itself rather than
			// count on one read per line.
			byte[] lines = Encoding.ASCII.GetBytes("+OK one\r\n+OK two\r\n");
			server.GetStream().Write(lines, 0, lines.Length);

			Assert.Equal("+OK one", client.ReadResponse());
			Assert.Equal("+OK two", client.ReadResponse());
			server.Close();
			listener.Stop();
		}

		#endregion

		#region 004: the older SMTP client

		/// <summary>
		/// Each call logs in, sends one message and logs out on its own connection. The header
		/// parses one stream and the body is sent from a copy of the same bytes, so reading the
		/// header does not move the position of the stream that is sent.
		/// </summary>
		static void SendWithOldClient(SmtpPeer smtp, string text)
		{
			SMTPProtocol client = new SMTPProtocol("127.0.0.1", smtp.Port);
			client.Login();
			MemoryStream data = new MemoryStream(Encoding.ASCII.GetBytes(text));
			// The extra line is expected on the wire ahead of the message text.
			client.Send(new Header("1", data), "<carol@example.org>", "<bob@example.com>", new string[] { "X-Forwarded: yes" }, new MemoryStream(data.ToArray()));
			client.Logout();
		}

		[Fact]
		public void OldSmtpClientSendsTheAddedLinesFirstAndTheTextUnchanged()
		{
			SmtpPeer smtp = new SmtpPeer();
			string text = "Subject: old\r\n\r\nHello.\r\n";

			SendWithOldClient(smtp, text);
			// One body line starts with a dot and the text ends without CR LF.
			SendWithOldClient(smtp, "Subject: dots\r\n\r\n.a dotted line\r\nno line break");

			Assert.Equal("X-Forwarded: yes\r\n" + text, smtp.Messages[0]);
			// On the wire ".a dotted line" becomes "..a dotted line", and the peer keeps it
			// stuffed. "no line break" gains a CR LF because the peer reads only whole lines.
			Assert.Equal("X-Forwarded: yes\r\nSubject: dots\r\n\r\n..a dotted line\r\nno line break\r\n", smtp.Messages[1]);
			// This client writes a space after the colon, unlike the "MAIL FROM:<...>" form
			// expected from Delivery in the service tests.
			Assert.True(smtp.Received.Contains("MAIL FROM: <carol@example.org>"));
			Assert.True(smtp.Received.Contains("RCPT TO: <bob@example.com>"));
			Assert.Equal("QUIT", smtp.Received[smtp.Received.Count - 1]);
		}

		[Fact]
		public void OldSmtpClientFallsBackToTheNullSenderAndFailsWhenEverySenderIsRefused()
		{
			SmtpPeer smtp = new SmtpPeer();
			// Any MAIL line containing this text is refused, so the first sender fails and the
			// null sender, which the peer accepts, is used instead.
			smtp.RefusedSender = "carol";
			SendWithOldClient(smtp, "Subject: fallback\r\n\r\nHi.\r\n");
			Assert.True(smtp.Received.Contains("MAIL FROM:<>"));
			Assert.Single(smtp.Messages);

			// An empty string matches every MAIL line, so all three attempts fail: the given
			// sender, the null sender and the recipient as sender.
			smtp.RefusedSender = "";
			SMTPProtocolException e = Assert.Throws<SMTPProtocolException>(delegate { SendWithOldClient(smtp, "Subject: refused\r\n\r\nHi.\r\n"); });
			// The exception numbers each refused attempt and quotes each reply without its code.
			Assert.Contains("#1 '5.7.1 Sender refused' #2 '5.7.1 Sender refused' #3 '5.7.1 Sender refused'", e.Message);
			Assert.True(smtp.Received.Contains("MAIL FROM: <bob@example.com>"));
		}

		[Fact]
		public void OldSmtpClientReadsMultiLineRepliesWhole()
		{
			SmtpPeer smtp = new SmtpPeer();
			// The peer writes this greeting a line at a time. A client that stopped at the first
			// line would take "220 ready" as the reply to its next command, and every later status
			// would be one reply behind.
			smtp.GreetingText = "220-peer\r\n220 ready";
			SMTPProtocol client = new SMTPProtocol("127.0.0.1", smtp.Port);

			client.Login();
			Assert.Equal(250, client.Status.Code);
			client.SendCommand("EHLO test");
			// The EHLO reply has three lines, and Status.Message holds the text of the last one
			// without its code.
			Assert.Equal("AUTH LOGIN", client.Status.Message);
			client.SendCommand("NOOP");
			Assert.Equal("OK", client.Status.Message);
			client.Logout();
		}

		#endregion

		#region 004: parsing, encoding and contents

		[Fact]
		public void HeaderReadsAddressListsGroupsAndFoldedLines()
		{
			// The text covers a quoted name with a comma, a folded To line, a second To header, a
			// group ended by ";", Bcc, X-Rcpt-To, a folded Subject, a line without a colon and a
			// header-like body line.
			string text = "From: \"Carol, Sales\" <carol@example.org>\r\nTo: Dan <dan@example.com>,\r\n\t\"Eve, Ops\" <eve@other.org>\r\nTo: fay@example.com\r\n" +
				"Cc: Team: gil@example.com, \"Hal\" <hal@example.com>;, ivy@example.net\r\nBcc: joe@example.com\r\nX-Rcpt-To: kim@example.com\r\n" +
				"Subject: a folded\r\n subject\r\nno colon\r\n\r\nBody: not a header\r\n";
			Header header = new Header("1", new MemoryStream(Encoding.ASCII.GetBytes(text)));

			Address from = header.From.First();
			Assert.Equal("Carol, Sales|carol@example.org", from.Display + "|" + from.Value);
			Assert.Equal("a folded subject", header.Subject);
			// Seven headers count: From, two To, Cc, Bcc, X-Rcpt-To and Subject. The colonless
			// line and the body line are not counted.
			Assert.Equal(7, header.Count);
			StringBuilder recipients = new StringBuilder();
			foreach (Address address in header.GetRecipients()) recipients.Append(address.Display + "<" + address.Value + ">");
			// Recipients come in the order To, X-Rcpt-To, Cc, Bcc rather than text order, and From
			// is left out. Group members are listed one by one, and bare addresses have an empty
			// display name.
			Assert.Equal("Dan<dan@example.com>Eve, Ops<eve@other.org><fay@example.com><kim@example.com><gil@example.com>Hal<hal@example.com><ivy@example.net><joe@example.com>", recipients.ToString());

			// Escaped quotes inside a quoted name are unescaped, and the comma inside the quotes
			// does not split the list.
			Header escaped = new Header("2", new MemoryStream(Encoding.ASCII.GetBytes("To: \"Pat \\\"P\\\" O'Neil\" <pat@example.com>, ivy@example.net\r\n\r\n")));
			recipients.Length = 0;
			foreach (Address address in escaped.GetRecipients()) recipients.Append(address.Display + "<" + address.Value + ">");
			Assert.Equal("Pat \"P\" O'Neil<pat@example.com><ivy@example.net>", recipients.ToString());
			Address quoted = new Address("\"Eve, Ops\" <eve@other.org>");
			Assert.Equal("Eve, Ops|eve@other.org", quoted.Display + "|" + quoted.Value);

			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			// German day and month names would differ from the English ones expected, so the
			// formatting must not follow the thread culture.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				DateTime time = new DateTime(2026, 12, 3, 9, 5, 7);
				// The zone is the local offset in zzz form without its colon, for example +01:00
				// becomes +0100. The day has no leading zero while the time fields do.
				Assert.Equal("Thu, 3 Dec 2026 09:05:07 " + time.ToString("zzz").Replace(":", ""), Message.DateTimeToString(time));
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		[Fact]
		public void QuotedPrintableContentsAndAttachments()
		{
			QuotedPrintableEncoder encoder = new QuotedPrintableEncoder();
			char[] chars = "a=b caf\u00e9".ToCharArray();
			byte[] bytes = new byte[encoder.GetByteCount(chars, 0, chars.Length, true)];
			Assert.Equal(bytes.Length, encoder.GetBytes(chars, 0, chars.Length, bytes, 0, true));
			Assert.Equal("a=3Db caf=E9", Encoding.ASCII.GetString(bytes));
			// The euro sign lies above U+00FF and fits in no single byte, so counting it throws.
			Assert.Throws<OverflowException>(delegate { encoder.GetByteCount(new char[] { '\u20ac' }, 0, 1, true); });

			MultiplePartContent mixed = new MultiplePartContent();
			AlternativePartContent alternative = new AlternativePartContent();
			alternative.Add(new Content());
			mixed.Add(alternative);
			Assert.Equal("multipart/mixed multipart/alternative text/plain QuotedPrintable", mixed.Type + " " + alternative.Type + " " + ((Content)alternative[0]).Type + " " + ((Content)alternative[0]).TransferEncoding);
			// Nested parts need distinct boundaries, or an inner boundary line would also end the
			// outer part.
			Assert.NotEqual(mixed.PartBoundary, alternative.PartBoundary);

			string file = Path.GetTempFileName();
			File.WriteAllBytes(file, new byte[] { 0, 1, 255 });
			Attachment attachment = new Attachment();
			attachment.Load(new MemoryStream(new byte[] { 7 }));
			// Loading a second time replaces the earlier single byte rather than appending to it.
			attachment.Load(file);
			File.Delete(file);
			Assert.Equal(new byte[] { 0, 1, 255 }, attachment.Data.ToArray());
			Assert.Equal("application/octet-stream Base64", attachment.Type + " " + attachment.TransferEncoding);
		}

		#endregion

		#region 002: utilities

		[Fact]
		public void HexStringRoundTripsAndRefusesMalformedText()
		{
			Assert.Equal("000aff", HexString.Encode(new byte[] { 0, 10, 255 }));
			Assert.Equal(new byte[] { 0, 10, 255 }, HexString.Decode("000aff"));
			// A non-hex digit gives FormatException, while an odd length gives
			// ArgumentOutOfRangeException.
			Assert.Throws<FormatException>(delegate { HexString.Decode("0g"); });
			Assert.Throws<ArgumentOutOfRangeException>(delegate { HexString.Decode("abc"); });
		}

		[Fact]
		public void LimitedHashtableEvictsWhenFullAlsoThroughTheIndexer()
		{
			LimitedHashtable table = new LimitedHashtable(2);
			table.Add("a", 1);
			table.Add("b", 2);
			table["c"] = 3;
			Assert.Equal(2, table.Count);
			// Overwriting a key that is present must not evict: the count stays 2 and the value
			// changes.
			table["c"] = 4;
			Assert.Equal(2, table.Count);
			Assert.Equal(4, table["c"]);
			table.Add("d", 5);
			Assert.Equal(2, table.Count);
			Assert.True(table.ContainsKey("d"));
		}

		[Fact]
		public void SafeReadersFallBackToTheirDefaults()
		{
			RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Virtual Moon\Obretix\Tests");
			key.SetValue("Text", "abc");
			key.SetValue("One", 1);
			key.SetValue("Yes", "True");
			Assert.Equal(7, SafeRegistry.ReadInt(key, "Text", 7));
			Assert.Equal(1, SafeRegistry.ReadInt(key, "One", 7));
			// A DWORD read through ReadLong yields the default 9, not 1.
			Assert.Equal(9L, SafeRegistry.ReadLong(key, "One", 9));
			Assert.True(SafeRegistry.ReadBool(key, "Text", true));
			Assert.True(SafeRegistry.ReadBool(key, "One", false) && SafeRegistry.ReadBool(key, "Yes", false));
			// ReadString returns a DWORD as its text.
			Assert.Equal("1", SafeRegistry.ReadString(key, "One", ""));
			Assert.Equal("none", SafeRegistry.ReadString(null, "Text", "none"));
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Virtual Moon\Obretix\Tests");

			XmlDocument document = new XmlDocument();
			document.LoadXml("<a x='1'><b/></a>");
			Assert.Equal("1", SafeXml.ReadString(document.DocumentElement, "x", "-"));
			Assert.Equal("-", SafeXml.ReadString(document.DocumentElement, "y", "-"));
			// Attributes are read from elements only; the document node, like a missing attribute
			// or null, gives the default.
			Assert.Equal("-", SafeXml.ReadString(document, "x", "-"));
			Assert.Equal("-", SafeXml.ReadString(null, "x", "-"));
		}

		#endregion
	}
}
