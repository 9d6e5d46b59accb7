/*
 * Routes any recipient in the template account's domain to a new account that copies the
 * template's server, port, SSL setting and credentials but uses the recipient's own name and
 * address. Undeliverable mail goes to an optional second account. Addresses outside the domain
 * route to null.
 */
using Alvono.Obretix.Mail;

using Microsoft.Win32;

namespace Alvono.Obretix
{
	public class TemplateRouter : IMailRouter
	{
		MailAccount template;
		MailAccount undeliverable;

		public string Id
		{
			get { return template.Id.ToString("B"); }
		}

		public MailAccount Template
		{
			get { return template; }
		}

		public MailAccount Undeliverable
		{
			get { return undeliverable; }
		}

		public string[] DeliveryAddresses
		{
			get 
			{
				// Only the undeliverable account's address is listed; with none set, the array is
				// empty.
				return undeliverable != null ? new string[] { undeliverable.Address } : new string[0];
			}
		}

		public string[] DomainNames
		{
			get
			{
				return undeliverable != null ? new string[] { template.DomainName, undeliverable.DomainName } : new string[] { template.DomainName };
			}
		}

		public string[] OutgoingServers
		{
			get
			{
				return undeliverable != null ? new string[] { template.Host, undeliverable.Host } : new string[] { template.Host };
			}
		}

		public string[] AccountIds
		{
			get
			{
				return undeliverable != null ? new string[] { template.Id.ToString("B"), undeliverable.Id.ToString("B") } : new string[] { template.Id.ToString("B") };
			}
		}

		public TemplateRouter(MailAccount template) : this(template, null)
		{
		}

		public TemplateRouter(MailAccount template, MailAccount undeliverable)
		{
			this.template = template;
			this.undeliverable = undeliverable;
		}

		MailAccount IMailRouter.RouteAddress(Address address)
		{
			// Domains are compared in lower case, so a difference in letter case still matches.
			Address as1 = new Address(this.Template.Name, Template.Address);
			if (as1.Domain.ToLower() == address.Domain.ToLower())
			{
				// Each call builds a new account with a new Guid, so routes for the same address
				// have different ids.
				MailAccount route = new MailAccount(address.Display, Template.Host, Template.Port, Template.UseSsl, address.Value);
				route.Login = Template.Login;
				route.Password = Template.Password;
				return route;
			}
			return null;
		}

		MailAccount IMailRouter.RouteUndeliverable()
		{
			if (Undeliverable != null)
				return Undeliverable;
			return null;
		}

		public void Save(RegistryKey registrySmtp)
		{
			if (template != null) MailAccountSetup.Save(template, registrySmtp);
			// Both accounts are saved to the same registry key, and whichever one is null is
			// skipped.
			if (undeliverable != null) MailAccountSetup.Save(undeliverable, registrySmtp);
		}
	}
}
