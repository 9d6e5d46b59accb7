/*
 * Runs the service and its parts end to end against loopback POP3 and SMTP peers. It covers
 * refusing an unlicensed start, a session that forwards and deletes, a refused login, and single
 * deliveries with authentication or a refused recipient. Results are read from the peers' recorded
 * lines, from the event log and from activity keys in the registry. Parallel runs are off for the
 * assembly because these tests share Setup.Current, the registry and the event log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Alvono.Obretix;
using Alvono.Obretix.Mail;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obretix.Tests
{
	public partial class ServiceTests
	{
		static ServiceTests()
		{
			// Touching LocalEventLog runs its static constructor, which points Mono's event log at
			// a new local folder before any entry is written.
			LocalEventLog.Use();
		}

		static string LastEntry(string start)
		{
			// Entries are searched newest first. It returns null when none matches, so tests can
			// also assert that an entry is absent.
			EventLog log = new EventLog("Application", ".");
			for (int i = log.Entries.Count - 1; i >= 0; i--)
			{
				EventLogEntry entry = log.Entries[i];
				if (entry.Source == Service.ApplicationCode && entry.Message.StartsWith(start)) return entry.Message;
			}
			return null;
		}

		static MailBox CreateMailBox(Pop3Peer pop3, SmtpPeer smtp)
		{
			MailBox mailbox = new MailBox("Alice", "127.0.0.1", pop3.Port, false, "alice", "secret");
			mailbox.Router = new MailBoxRouter(new MailAccount("Bob", "127.0.0.1", smtp.Port, false, "bob@example.com"));
			return mailbox;
		}

		[Fact]
		public void StartIsRefusedWithoutLicenceAndContinueForwardsNothing()
		{
			Pop3Peer pop3 = new Pop3Peer();
			pop3.Messages.Add("Subject: unlicensed\r\n\r\nHi.\r\n");
			// Saving the mailbox means a running scheduler would find it, which makes the empty
			// POP3 log below meaningful.
			SaveMailBoxes(CreateMailBox(pop3, new SmtpPeer()));
			Setup.Current.SchedulerInterval = TimeSpan.FromMilliseconds(200);
			Service service = new Service();

			service.Start();
			service.Pause();
			// Continue after a refused Start must not start polling either. With a 200 ms
			// interval, a second's wait would have shown several connections.
			service.Continue();
			Thread.Sleep(1000);
			service.Stop();

			Assert.NotNull(LastEntry("Unlicensed copy of ObretixSvc/5.1.0. "));
			Assert.Empty(pop3.Received);
		}

		[Fact]
		public void SessionForwardsEachMessageOnceAndEmptiesTheMailbox()
		{
			Pop3Peer pop3 = new Pop3Peer();
			SmtpPeer smtp = new SmtpPeer();
			string first = "From: Carol <carol@example.org>\r\nTo: alice@example.net\r\nSubject: one\r\n\r\nHello.\r\n";
			string second = "Subject: two\r\n\r\n.a line that starts with a dot\r\n..and two\r\nend\r\n";
			pop3.Messages.Add(first);
			pop3.Messages.Add(second);
			MailBox mailbox = CreateMailBox(pop3, smtp);

			new Session(mailbox).Execute();

			Assert.Empty(pop3.Messages);
			Assert.Equal(2, smtp.Messages.Count);
			// A message with From is sent from that address, and one without From uses the null
			// sender.
			Assert.True(smtp.Received.Contains("MAIL FROM:<carol@example.org>"));
			Assert.True(smtp.Received.Contains("MAIL FROM:<>"));
			string[] sent = new string[] { first, second };
			for (int i = 0; i < sent.Length; i++)
			{
				string message = (string)smtp.Messages[i];
				// The first line the peer got is the Received trace header added in front of the
				// message.
				string received = message.Substring(0, message.IndexOf("\r\n"));
				Assert.StartsWith("Received: from ", received);
				Assert.Contains(" (mbox alice) with ObretixSvc/5.1.0 for bob@example.com; ", received);
				// the peer keeps the data as it came, dot-stuffed
				Assert.Equal(sent[i].Replace("\r\n.", "\r\n.."), message.Substring(received.Length + 2));
			}

			RegistryKey success = Registry.LocalMachine.OpenSubKey(Activity.ActivityKeyPath(mailbox.Id) + @"\Success");
			Assert.Equal(2, success.GetValue("Count"));
			// Size totals the original message lengths, without the added Received lines.
			Assert.Equal(first.Length + second.Length, success.GetValue("Size"));
		}

		[Fact]
		public void RefusedLoginIsReportedAndDeletesNothing()
		{
			Pop3Peer pop3 = new Pop3Peer();
			SmtpPeer smtp = new SmtpPeer();
			pop3.Messages.Add("Subject: kept\r\n\r\nText.\r\n");
			// The peer's password differs from the mailbox's, so PASS is refused and nothing may
			// be deleted.
			pop3.Password = "other";
			MailBox mailbox = CreateMailBox(pop3, smtp);

			new Session(mailbox).Execute();

			Assert.Single(pop3.Messages);
			Assert.Empty(smtp.Messages);
			string entry = LastEntry("Can not connect to Alice. ");
			Assert.Contains("-ERR [AUTH] Authentication failed.", entry);
			RegistryKey failure = Registry.LocalMachine.OpenSubKey(Activity.ActivityKeyPath(mailbox.Id) + @"\Failure\System.ApplicationException");
			// Failures are counted per exception type under the message text.
			Assert.Equal(1, failure.GetValue("Can not connect to Alice."));
		}

		[Fact]
		public void DeliveryAuthenticatesAndReportsTheFinalReply()
		{
			SmtpPeer smtp = new SmtpPeer();
			// No POP3 peer listens for this mailbox; only the SMTP side runs.
			MailBox mailbox = new MailBox("Alice", "127.0.0.1", 110, false, "alice", "secret");
			MailAccount account = new MailAccount("Bob", "127.0.0.1", smtp.Port, false, "bob@example.com");
			account.Login = "bob";
			account.Password = "pass";
			MemoryStream data = new MemoryStream(Encoding.ASCII.GetBytes("From: carol@example.org\r\n\r\nHi.\r\n"));
			Delivery delivery = new Delivery(mailbox, account, new Header("1", data), data, null);

			delivery.Process();

			Assert.False(delivery.Failed, delivery.StatusMessage);
			Assert.Equal("250 2.0.0 queued as 1", delivery.StatusMessage);
			// After the greeting exchange, AUTH LOGIN is the second line the peer got, and the
			// Base64 login is the third.
			Assert.Equal("AUTH LOGIN", smtp.Received[1]);
			Assert.Equal(Convert.ToBase64String(Encoding.ASCII.GetBytes("bob")), smtp.Received[2]);
		}

		[Fact]
		public void DeliveryToARefusedRecipientFailsWithTheServersReply()
		{
			SmtpPeer smtp = new SmtpPeer();
			MailBox mailbox = new MailBox("Alice", "127.0.0.1", 110, false, "alice", "secret");
			MailAccount account = new MailAccount("Nobody", "127.0.0.1", smtp.Port, false, smtp.RefusedRecipient);
			MemoryStream data = new MemoryStream(Encoding.ASCII.GetBytes("Subject: x\r\n\r\nHi.\r\n"));
			Delivery delivery = new Delivery(mailbox, account, new Header("1", data), data, null);

			delivery.Process();

			Assert.True(delivery.Failed);
			Assert.Contains("550 5.1.1 No such user", delivery.StatusMessage);
			// Once the only recipient is refused, DATA is never sent.
			Assert.False(smtp.Received.Contains("DATA"));
		}
	}
}
