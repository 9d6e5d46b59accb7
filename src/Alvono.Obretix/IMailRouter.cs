/*
 * Decides which mail account receives a recipient address or undeliverable mail, lists the
 * addresses, domains, servers and account ids involved, and saves itself to the registry.
 */
using Alvono.Obretix.Mail;
using Microsoft.Win32;

namespace Alvono.Obretix
{
	public interface IMailRouter
	{
		string Id { get; }
		MailAccount RouteAddress(Address Address);
		MailAccount RouteUndeliverable();
		void Save(RegistryKey registrySmtp);

		string[] DeliveryAddresses { get; }
		string[] DomainNames { get; }
		string[] OutgoingServers { get; }
		string[] AccountIds { get; }
	}
}
