/*
 * Drives the settings, activity counters and licence through the calls a configuration or
 * monitoring tool makes, in the machine registry under the product key. One test round-trips two
 * mailboxes with different routers and timings through Save and a fresh Setup, then removes one.
 * Another records activity and checks the counters and the static off switch. A third tries to
 * install a licence from an empty file.
 */
using System;
using System.IO;
using Alvono.Obretix;
using Microsoft.Win32;
using Xunit;

namespace Obretix.Tests
{
	/// <summary>
	/// The service's settings, activity and licence as a configuration or monitoring tool calls them.
	/// </summary>
	public class SettingsTests
	{
		[Fact]
		public void SetupSavesMailboxesAndReadsThemBackAndDropsTheRemovedOnes()
		{
			Setup setup = new Setup();
			// Mailboxes left by earlier runs are cleared, so the counts cover only these two.
			setup.MailBoxes.Clear();
			MailBox alice = new MailBox("Alice", "pop.example.net", 110, false, "alice", "secret");
			alice.Router = new MailBoxRouter(new MailAccount("Bob", "smtp.example.com", 25, false, "bob@example.com"));
			MailAccount template = new MailAccount("Example", "relay.example.com", 587, true, "*@example.com");
			template.Login = "relay";
			template.Password = "pass word";
			MailBox carol = new MailBox("Carol", "mail.example.org", 995, true, "carol", "s3cr3t");
			carol.LeaveMessages = true;
			carol.Router = new TemplateRouter(template, new MailAccount("Postmaster", "smtp.example.com", 25, false, "postmaster@example.org"));
			setup.MailBoxes.Add(alice.Id, alice);
			setup.MailBoxes.Add(carol.Id, carol);
			setup.SessionTimeout = TimeSpan.FromMinutes(7);
			setup.DisableConcurrentConnections = true;
			setup.Pop3CommandDelay = TimeSpan.FromMilliseconds(200);
			setup.NextMessageDelay = TimeSpan.FromSeconds(1);
			setup.Save();

			Setup read = new Setup();
			MailBox readCarol = (MailBox)read.MailBoxes[carol.Id];
			TemplateRouter router = (TemplateRouter)readCarol.Router;
			Assert.Equal(2, read.MailBoxes.Count);
			Assert.Equal("pop3://carol@mail.example.org:995 s3cr3t True True", readCarol + " " + readCarol.Password + " " + readCarol.UseSsl + " " + readCarol.LeaveMessages);
			Assert.Equal("*@example.com relay.example.com:587 True relay/pass word", router.Template.Address + " " + router.Template.Host + ":" + router.Template.Port + " " + router.Template.UseSsl + " " + router.Template.Login + "/" + router.Template.Password);
			Assert.Equal("postmaster@example.org", router.Undeliverable.Address);
			Assert.Equal("bob@example.com", ((MailBoxRouter)((MailBox)read.MailBoxes[alice.Id]).Router).Account.Address);
			Assert.Equal(TimeSpan.FromMinutes(7), read.SessionTimeout);
			Assert.True(read.DisableConcurrentConnections);
			Assert.Equal(TimeSpan.FromMilliseconds(200), read.Pop3CommandDelay);
			Assert.Equal(TimeSpan.FromSeconds(1), read.NextMessageDelay);
			// Each list is sorted and free of duplicates: the one SMTP host used by two accounts
			// is listed once. The template's wildcard address is not a delivery address, though
			// its domain is counted.
			Assert.Equal(new string[] { "mail.example.org", "pop.example.net" }, read.IncomingServers);
			Assert.Equal(new string[] { "bob@example.com", "postmaster@example.org" }, read.DeliveryAddresses);
			Assert.Equal(new string[] { "example.com", "example.org" }, read.DomainNames);
			Assert.Equal(new string[] { "relay.example.com", "smtp.example.com" }, read.OutgoingServers);
			RegistryKey pop3 = Registry.LocalMachine.OpenSubKey(Setup.ObretixKey + @"\Setup\POP3");
			// Mailbox keys are named by the id in braced "B" form.
			string password = (string)pop3.OpenSubKey(carol.Id.ToString("B")).GetValue("Password");
			Assert.NotEqual("s3cr3t", password);
			// The password is stored encrypted as hex and comes back through DecryptHex.
			Assert.Equal("s3cr3t", Encryption.DecryptHex(password));

			read.MailBoxes.Remove(carol.Id);
			read.Pop3CommandDelay = read.NextMessageDelay = TimeSpan.Zero;
			read.Save();

			// Saving drops the removed mailbox's POP3 key and its router's SMTP key, leaving only
			// the remaining mailbox in both places.
			Assert.Equal(new string[] { alice.Id.ToString("B") }, pop3.GetSubKeyNames());
			Assert.Equal(new string[] { alice.Router.Id }, Registry.LocalMachine.OpenSubKey(Setup.ObretixKey + @"\Setup\SMTP").GetSubKeyNames());
			Assert.Single(new Setup().MailBoxes);
		}

		[Fact]
		public void ActivityRecordsStateSuccessesAndFailuresUnlessDisabled()
		{
			Guid id = Guid.NewGuid();
			Activity.ReportAction(id, "downloading message 1 of 2");
			RegistryKey key = Registry.LocalMachine.OpenSubKey(Activity.ActivityKeyPath(id));
			Assert.Equal(1, key.GetValue("Active"));
			Assert.Equal("downloading message 1 of 2", key.GetValue("StateDescription"));

			Activity.ReportMessage(id, 1200);
			Activity.ReportMessage(id, 300);
			Activity.ReportSuccess(id);
			Activity.ReportFailure(id, new ApplicationException("Can not connect to X."));
			Activity.ReportFailure(id, new ApplicationException("Can not connect to X."));

			RegistryKey success = key.OpenSubKey("Success");
			Assert.Equal(2, success.GetValue("Count"));
			// Worked: 1200 + 300 = 1500 from the two ReportMessage calls, and ReportSuccess adds
			// nothing to Count.
			Assert.Equal(1500, success.GetValue("Size"));
			Assert.NotNull(success.GetValue("Last"));
			Assert.NotNull(key.OpenSubKey("Failure").GetValue("Last"));
			// Two identical failures give a count of 2 under the exception type and message.
			Assert.Equal(2, key.OpenSubKey(@"Failure\System.ApplicationException").GetValue("Can not connect to X."));
			// After a failure, the state reads "idle" followed by that failure's message.
			Assert.Equal("idle; failed with Can not connect to X.", Registry.LocalMachine.OpenSubKey(Activity.ActivityKeyPath(id)).GetValue("StateDescription"));

			Guid off = Guid.NewGuid();
			// Disabled is static, and the finally turns it back off so that later tests still
			// record.
			Activity.Disabled = true;
			try
			{
				Activity.ReportAction(off, "logging in");
				Activity.ReportMessage(off, 1);
				Activity.ReportSuccess(off);
				Activity.ReportFailure(off, new Exception("x"));
			}
			finally
			{
				Activity.Disabled = false;
			}
			// While disabled, no key is created for the id at all.
			Assert.Null(Registry.LocalMachine.OpenSubKey(Activity.ActivityKeyPath(off)));
		}

		[Fact]
		public void LicenceInstallRefusesTheKeyAndCopiesNothing()
		{
			// An empty temporary file serves as the key.
			string key = Path.GetTempFileName();
			ProductLicense license = new ProductLicense(new HostName());

			ApplicationException e = Assert.Throws<ApplicationException>(delegate { license.Install(key); });

			Assert.Equal("License key " + key + " is invalid or expired.", e.Message);
			Assert.False(license.IsValid);
			// A new licence object for the same host finds none available, so nothing was copied.
			Assert.False(new ProductLicense(new HostName()).IsAvailable);
			File.Delete(key);
		}
	}
}
