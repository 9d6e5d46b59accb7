/*
 * Routes every recipient address and all undeliverable mail to one fixed account, and reports that
 * account's address, domain, server and id as single-element arrays.
 */
using Microsoft.Win32;

namespace Alvono.Obretix
{
	public class MailBoxRouter : IMailRouter
	{
		MailAccount account;

		public string Id
		{
			// Format B writes the Guid in braces, the same form that AccountIds returns.
			get { return account.Id.ToString("B"); }
		}

		public MailAccount Account
		{
			get { return account; }
		}

		public string[] DeliveryAddresses
		{
			get { return new string[] { account.Address }; }
		}

		public string[] DomainNames
		{
			get { return new string[] { account.DomainName }; }
		}

		public string[] OutgoingServers
		{
			get { return new string[] { account.Host }; }
		}

		public string[] AccountIds
		{
			get { return new string[] { account.Id.ToString("B") }; }
		}

		public MailBoxRouter(MailAccount account)
		{
			this.account = account;
		}

		/// <summary>
		/// The address argument is ignored, and every address maps to the same account.
		/// </summary>
		MailAccount IMailRouter.RouteAddress(Alvono.Obretix.Mail.Address Address)
		{
			return this.Account;
		}

		MailAccount IMailRouter.RouteUndeliverable()
		{
			return this.Account;
		}

		public void Save(RegistryKey registrySmtp)
		{
			if (account != null) MailAccountSetup.Save(account, registrySmtp);
		}
	}
}
