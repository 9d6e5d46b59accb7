/*
 * Tests the transfer rules beyond a plain forward, running a Session directly or the whole Service
 * on its timers. It covers routing by domain template with or without an undeliverables account, a
 * mailbox without target, partial failure and retry, and leaving messages on the server. It also
 * covers scheduling, Stop, the session timeout, command and message delays, and the event log
 * report. It is part of ServiceTests, so the static constructor and helpers of both files apply.
 * Several tests restore the settings they change in finally blocks, because later tests read the
 * same Setup.Current and registry.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Xml;
using Alvono.Obretix;
using Microsoft.Win32;
using Xunit;

namespace Obretix.Tests
{
	/// <summary>
	/// The rules of the transfer job beyond the plain forward, through Session and Service.
	/// </summary>
	public partial class ServiceTests
	{
		delegate bool Condition();

		static bool WaitFor(Condition condition)
		{
			// Polls at most 200 times at 50 ms, about ten seconds. It then checks once more, so
			// the result reflects the last state.
			for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(50);
			return condition();
		}

		static int Count(System.Collections.ArrayList lines, string line)
		{
			int count = 0;
			// Only exact matches count, so each RCPT line sent counts once.
			foreach (string received in lines) if (received == line) count++;
			return count;
		}

		static MailBox CreateTemplateMailBox(string name, Pop3Peer pop3, SmtpPeer smtp, bool undeliverables)
		{
			MailBox mailbox = new MailBox(name, "127.0.0.1", pop3.Port, false, "alice", "secret");
			MailAccount template = new MailAccount("Example", "127.0.0.1", smtp.Port, false, "*@example.com");
			// The template accepts any address in its domain. Without undeliverables, messages
			// with no address in that domain have nowhere to go.
			mailbox.Router = undeliverables ? new TemplateRouter(template, new MailAccount("Postmaster", "127.0.0.1", smtp.Port, false, "postmaster@example.org")) : new TemplateRouter(template);
			return mailbox;
		}

		/// <summary>
		/// Saves the mailboxes as the only ones in the settings, as a configuration tool does.
		/// </summary>
		static void SaveMailBoxes(params MailBox[] mailboxes)
		{
			// Setup.Current is what the service reads. Clearing it drops mailboxes saved by
			// earlier tests before these are stored.
			Setup.Current.MailBoxes.Clear();
			foreach (MailBox mailbox in mailboxes) Setup.Current.MailBoxes.Add(mailbox.Id, mailbox);
			Setup.Current.Save();
		}

		/// <summary>
		/// A new Service with its timers running, as Start leaves it once the licence is valid.
		/// </summary>
		static Service StartLicensed()
		{
			Service service = new Service();
			// Clearing the private flag by reflection lets Continue start the timers without a
			// licence. If the field name stopped matching, GetField would return null and SetValue
			// would throw.
			typeof(Service).GetField("stopRequested", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, false);
			service.Continue();
			return service;
		}

		#region Routing by template

		[Fact]
		public void TemplateDeliversEachRecipientInTheDomainOnceAndTheRestToUndeliverables()
		{
			Pop3Peer pop3 = new Pop3Peer();
			SmtpPeer smtp = new SmtpPeer();
			// Worked: the first message names one in-domain address twice, through To and the
			// group, plus two more, one only in X-Rcpt-To, and one outside address. That gives
			// three deliveries. The second message has only the outside address and goes to the
			// undeliverables account, for four in all. The single postmaster RCPT shows that the
			// first message's outside address was not sent there.
			pop3.Messages.Add("To: \"Dan, Sales\" <dan@example.com>, eve@other.org\r\nCc: Team: fay@example.com, dan@example.com;\r\nX-Rcpt-To: gil@example.com\r\n\r\nHi.\r\n");
			pop3.Messages.Add("To: eve@other.org\r\n\r\nHi.\r\n");
			MailBox saved = CreateTemplateMailBox("Template", pop3, smtp, true);
			SaveMailBoxes(saved);
			// The mailbox is read back from the registry so that routing runs on the saved form.
			MailBox mailbox = (MailBox)new Setup().MailBoxes[saved.Id];

			new Session(mailbox).Execute();

			Assert.Empty(pop3.Messages);
			Assert.Equal(4, smtp.Messages.Count);
			foreach (string address in new string[] { "dan@example.com", "fay@example.com", "gil@example.com", "postmaster@example.org" })
			{
				Assert.Equal(1, Count(smtp.Received, "RCPT TO:<" + address + ">"));
			}
		}

		[Fact]
		public void TemplateWithoutUndeliverablesDeliversNoOutsideMessage()
		{
			Pop3Peer pop3 = new Pop3Peer();
			SmtpPeer smtp = new SmtpPeer();
			pop3.Messages.Add("To: eve@other.org\r\n\r\nHi.\r\n");
			MailBox saved = CreateTemplateMailBox("Template", pop3, smtp, false);
			SaveMailBoxes(saved);
			MailBox mailbox = (MailBox)new Setup().MailBoxes[saved.Id];

			new Session(mailbox).Execute();

			Assert.Null(((TemplateRouter)mailbox.Router).Undeliverable);
			Assert.Empty(smtp.Messages);
		}

		[Fact]
		public void MailboxWithoutForwardTargetIsSavedAndKeepsItsMessagesAndClosesTheConnection()
		{
			Pop3Peer pop3 = new Pop3Peer();
			pop3.Messages.Add("Subject: kept\r\n\r\nHi.\r\n");
			MailBox saved = new MailBox("Unrouted", "127.0.0.1", pop3.Port, false, "alice", "secret");
			SaveMailBoxes(saved);
			MailBox mailbox = (MailBox)new Setup().MailBoxes[saved.Id];

			new Session(mailbox).Execute();
			// Gives the peer time to see the connection close before the times are compared.
			Thread.Sleep(500);

			Assert.Null(mailbox.Router);
			Assert.Single(pop3.Messages);
			Assert.NotNull(LastEntry("No forward target is set for Unrouted."));
			// The peer sets Ended only when its read loop ends, so this shows the connection was
			// closed.
			Assert.True(pop3.Ended > pop3.Opened);
		}

		#endregion

		#region Partial failure, retry and leaving messages

		[Fact]
		public void RefusedRecipientKeepsTheMessageAndIsRetriedAlone()
		{
			Pop3Peer pop3 = new Pop3Peer();
			SmtpPeer smtp = new SmtpPeer();
			smtp.RefusedRecipient = "fay@example.com";
			pop3.Messages.Add("To: dan@example.com, fay@example.com\r\n\r\nHi.\r\n");
			MailBox mailbox = CreateTemplateMailBox("Partial", pop3, smtp, false);

			new Session(mailbox).Execute();

			Assert.Single(pop3.Messages);
			Assert.Single(smtp.Messages);
			// A refused recipient marks the message not completed, and it stays on the server.
			Assert.Contains("Status: Not completed\n", LastEntry("Report for message 1 of 1 from Partial."));

			smtp.RefusedRecipient = "nobody@example.com";
			new Session(mailbox).Execute();

			Assert.Empty(pop3.Messages);
			Assert.Equal(1, Count(smtp.Received, "RCPT TO:<dan@example.com>"));
			// Worked: the accepted recipient was delivered in the first session and not again,
			// count 1. The refused one was tried in both sessions, count 2. After the retry
			// succeeds, the mailbox's records key holds no entries.
			Assert.Equal(2, Count(smtp.Received, "RCPT TO:<fay@example.com>"));
			RegistryKey records = Registry.LocalMachine.OpenSubKey(Setup.ObretixKey + @"\Records\" + XmlConvert.ToString(mailbox.Id));
			Assert.Empty(records.GetSubKeyNames());
		}

		[Fact]
		public void LeftMessageIsDeliveredOnceAndDeletedWhenNoLongerLeft()
		{
			Pop3Peer pop3 = new Pop3Peer();
			SmtpPeer smtp = new SmtpPeer();
			pop3.Messages.Add("Subject: left\r\n\r\nHi.\r\n");
			MailBox mailbox = CreateMailBox(pop3, smtp);
			mailbox.LeaveMessages = true;

			new Session(mailbox).Execute();
			// The second session must not forward the message left on the server again.
			new Session(mailbox).Execute();

			Assert.Single(pop3.Messages);
			Assert.Single(smtp.Messages);

			mailbox.LeaveMessages = false;
			// With leaving off, the already delivered message is deleted without being sent a
			// second time.
			new Session(mailbox).Execute();

			Assert.Empty(pop3.Messages);
			Assert.Single(smtp.Messages);
		}

		#endregion

		#region Scheduling and timeouts

		[Fact]
		public void ServiceRunsEachEnabledMailboxOnItsTimerUntilPaused()
		{
			Pop3Peer alice = new Pop3Peer();
			Pop3Peer disabled = new Pop3Peer();
			SmtpPeer smtp = new SmtpPeer();
			alice.Messages.Add("Subject: first\r\n\r\nHi.\r\n");
			disabled.Messages.Add("Subject: kept\r\n\r\nHi.\r\n");
			MailBox off = CreateMailBox(disabled, smtp);
			off.Disabled = true;
			SaveMailBoxes(CreateMailBox(alice, smtp), off);
			Setup.Current.SchedulerInterval = TimeSpan.FromMilliseconds(200);
			// With concurrent connections on, each enabled mailbox runs on a timer of its own.
			Setup.Current.DisableConcurrentConnections = false;

			Service service = StartLicensed();
			Assert.True(WaitFor(delegate { return alice.Messages.Count == 0; }));
			service.Pause();
			// After Pause, a message added later must stay for two seconds, ten scheduler
			// intervals.
			Thread.Sleep(1000);
			alice.Messages.Add("Subject: second\r\n\r\nHi.\r\n");
			Thread.Sleep(1000);
			Assert.Single(alice.Messages);
			service.Continue();
			Assert.True(WaitFor(delegate { return alice.Messages.Count == 0; }));
			service.Stop();

			// The disabled mailbox was saved but never connected to.
			Assert.Empty(disabled.Received);
		}

		[Fact]
		public void WithoutConcurrentConnectionsOneTimerRunsTheMailboxesInTurn()
		{
			Pop3Peer alice = new Pop3Peer();
			Pop3Peer bob = new Pop3Peer();
			SmtpPeer smtp = new SmtpPeer();
			alice.Messages.Add("Subject: a\r\n\r\nHi.\r\n");
			bob.Messages.Add("Subject: b\r\n\r\nHi.\r\n");
			// 300 ms per reply makes each session long enough to overlap the other if both ran at
			// once.
			alice.ReplyDelay = bob.ReplyDelay = 300;
			SaveMailBoxes(CreateMailBox(alice, smtp), CreateMailBox(bob, smtp));
			Setup.Current.SchedulerInterval = TimeSpan.FromMinutes(1);
			Setup.Current.DisableConcurrentConnections = true;

			Service service = StartLicensed();
			Assert.True(WaitFor(delegate { return alice.Messages.Count + bob.Messages.Count == 0; }));
			service.Stop();
			// Set back here, outside any finally.
			Setup.Current.DisableConcurrentConnections = false;

			// Opened and Closed keep each peer's last connection. One peer got QUIT before the
			// other was opened, so the sessions did not overlap.
			Assert.True(alice.Closed <= bob.Opened || bob.Closed <= alice.Opened);
		}

		[Fact]
		public void StopEndsARunningSessionAfterItsCurrentMessage()
		{
			Pop3Peer pop3 = new Pop3Peer();
			SmtpPeer smtp = new SmtpPeer();
			for (int i = 1; i <= 3; i++) pop3.Messages.Add("Subject: " + i + "\r\n\r\nHi.\r\n");
			// Slow replies let Stop arrive while the session is still working through the three
			// messages.
			pop3.ReplyDelay = 300;
			SaveMailBoxes(CreateMailBox(pop3, smtp));
			Setup.Current.SchedulerInterval = TimeSpan.FromMinutes(1);

			Service service = StartLicensed();
			Assert.True(WaitFor(delegate { return smtp.Messages.Count > 0; }));
			service.Stop();

			Assert.True(pop3.Received.Contains("QUIT"));
			Assert.True(smtp.Messages.Count < 3);
			// Stop came before all three were forwarded, yet QUIT was sent, and exactly the
			// forwarded messages were deleted.
			Assert.Equal(smtp.Messages.Count, pop3.Deleted.Count);
		}

		[Fact]
		public void SessionWithoutActivityIsAbortedAfterTheTimeout()
		{
			Pop3Peer pop3 = new Pop3Peer();
			// A minute per reply is far beyond the one-second session timeout.
			pop3.ReplyDelay = 60000;
			MailBox mailbox = CreateMailBox(pop3, new SmtpPeer());
			mailbox.Name = "Silent";
			Setup.Current.SessionTimeout = TimeSpan.FromSeconds(1);
			DateTime start = DateTime.Now;

			try
			{
				new Session(mailbox).Execute();
			}
			finally
			{
				Setup.Current.SessionTimeout = TimeSpan.FromMinutes(5);
			}

			// Fifteen seconds is a loose upper bound: a session that ignored the timeout would
			// wait a full minute.
			Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(15));
			Assert.NotNull(LastEntry("Mail transfer session for Silent does not respond within defined timeout. Aborting."));
		}

		[Fact]
		public void DelaysFromTheRegistrySpaceCommandsAndMessages()
		{
			Pop3Peer pop3 = new Pop3Peer();
			pop3.Messages.Add("Subject: 1\r\n\r\nHi.\r\n");
			pop3.Messages.Add("Subject: 2\r\n\r\nHi.\r\n");
			MailBox mailbox = CreateMailBox(pop3, new SmtpPeer());
			RegistryKey key = Registry.LocalMachine.CreateSubKey(Setup.ObretixKey + @"\Setup");
			// The values are written straight to the registry in milliseconds, then read by a new
			// Setup and copied into Setup.Current, which the session uses.
			key.SetValue("Pop3CommandDelay", 200);
			key.SetValue("NextMessageDelay", 1000);
			Setup setup = new Setup();
			Setup.Current.Pop3CommandDelay = setup.Pop3CommandDelay;
			Setup.Current.NextMessageDelay = setup.NextMessageDelay;
			DateTime start = DateTime.Now;

			try
			{
				new Session(mailbox).Execute();
			}
			finally
			{
				key.DeleteValue("Pop3CommandDelay");
				key.DeleteValue("NextMessageDelay");
				Setup.Current.Pop3CommandDelay = Setup.Current.NextMessageDelay = TimeSpan.Zero;
			}

			// USER PASS STAT, UIDL RETR DELE twice, STAT QUIT: 11 commands, 2 messages
			Assert.Empty(pop3.Messages);
			// Worked: 11 × 200 = 2200 ms plus 2 × 1000 = 2000 ms gives a lower bound of 4.2
			// seconds.
			Assert.True(DateTime.Now - start >= TimeSpan.FromMilliseconds(11 * 200 + 2 * 1000));
		}

		#endregion

		#region Event log

		[Fact]
		public void ReportGivesEachRecipientAndVerboseOffHidesInformation()
		{
			Pop3Peer pop3 = new Pop3Peer();
			SmtpPeer smtp = new SmtpPeer();
			pop3.Messages.Add("Subject: quiet\r\n\r\nHi.\r\n");
			MailBox mailbox = CreateMailBox(pop3, smtp);
			mailbox.Name = "Quiet";
			RegistryKey key = Registry.LocalMachine.CreateSubKey(Setup.ObretixKey + @"\Setup");
			// Verbose is turned off in the registry and copied into Setup.Current before the
			// session runs.
			key.SetValue("Verbose", false);
			Setup.Current.VerboseLog = new Setup().VerboseLog;

			try
			{
				new Service();
				new Session(mailbox).Execute();
			}
			finally
			{
				key.DeleteValue("Verbose");
				// Log.Verbose is set back directly so that later tests log informational entries
				// again.
				Log.Verbose = true;
			}

			string report = LastEntry("Report for message 1 of 1 from Quiet.");
			// The report is written even with verbose off. It lists each recipient with the
			// server's final reply.
			Assert.Contains("Status: Completed\nbob@example.com:\nSuccessfully delivered. 250 2.0.0 queued as 1.\n", report);
			Assert.Contains("Subject: quiet", report);
			// With verbose off, the session's informational entries are absent.
			Assert.Null(LastEntry("Started mail transfer session for Quiet."));
			Assert.Null(LastEntry("Connected successfully to Quiet."));
		}

		#endregion
	}
}
