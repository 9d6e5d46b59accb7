/*
 * Holds one POP3 mailbox's settings and turns a fetched message's header into deliveries. MailBox
 * hands its own host, port, SSL flag and login to Pop3Protocol, as both the settings and the
 * credentials. GetDeliveries asks the Router for the account behind each recipient and makes one
 * Delivery per distinct account, all sharing the same header and stream.
 */
using System;
using System.Collections;
using Alvono.Obretix.Mail;
using Alvono.Mail.Pop3;
using Alvono.Security;

namespace Alvono.Obretix
{
	public class MailBox : IPop3Settings, ICredentials
	{
		Guid id;
		public bool Disabled;
		public string Name;
		public bool LeaveMessages;
		public IMailRouter Router;

		string host;
		int port;
		bool useSsl;
		string login;
		string password;


		public Guid Id
		{
			get { return id; }
		}

		public MailBox(Guid id)
		{
			this.id = id;
		}

		public MailBox(string name, string host, int port, bool useSsl, string login, string password)
		{
			this.id = Guid.NewGuid();
			Name = name;
			Host = host;
			Port = port;
			UseSsl = useSsl;
			Login = login;
			Password = password;
			Disabled = false;
		}

		public Delivery[] GetDeliveries(Header header, System.IO.Stream stream, EventHandler reportActivity)
		{
			ArrayList destinations = GetDestinations(header);

			Delivery[] deliveries = new Delivery[destinations.Count];
			for (int i = 0; i < destinations.Count; i++)
			{
				MailAccount destination = destinations[i] as MailAccount;
				deliveries[i] = new Delivery(this, destination, header, stream, reportActivity);
			}

			return deliveries;
		}
	
		/// <summary>
		/// Accounts are keyed by address, ignoring case, so two recipients routed to one account
		/// give a single destination. Only when no recipient routes does it fall back to
		/// RouteUndeliverable, and a null from that leaves the list empty. Without a Router it
		/// throws ApplicationException.
		/// </summary>
		ArrayList GetDestinations(Header Header)
		{
			if (Router != null)
			{
				IMailRouter router = Router;

				Hashtable Destinations = new Hashtable(StringComparer.CurrentCultureIgnoreCase);				
				foreach (Address HeaderAddress in Header.GetRecipients())
				{
					MailAccount Destination = router.RouteAddress(HeaderAddress);
					if (Destination != null)
					{
						if (!Destinations.ContainsKey(Destination.Address))
							Destinations.Add(Destination.Address, Destination);
					}
				}
				if (Destinations.Count == 0)
				{
					//use default address
					MailAccount Destination = router.RouteUndeliverable();
					if (Destination != null)
						Destinations.Add(Destination.Address, Destination);
				}
				return new ArrayList(Destinations.Values);
			}
			throw new ApplicationException(String.Format("No forward target is set for {0}.", Name));
		}

		public override string ToString()
		{
			return String.Format("pop3://{0}@{1}:{2}", Login, Host, Port);
		}



		public string Host
		{
			get { return host; }
			set { host = value; }
		}

		public int Port
		{
			get { return port; }
			set
			{
				// Rejects ports outside 0 to 65535 before storing, so a bad stored value fails as
				// soon as it is assigned.
				if (value < System.Net.IPEndPoint.MinPort || value > System.Net.IPEndPoint.MaxPort)
					throw new ArgumentOutOfRangeException("Port");
				port = value;
			}
		}

		public bool UseSsl
		{
			get { return useSsl; }
			set { useSsl = value; }
		}

		/// <summary>
		/// Returns the mailbox itself, which is how Pop3Protocol reaches Login and Password.
		/// </summary>
		public ICredentials Credentials
		{
			get { return this; }
		}



		public string Login
		{
			get { return login; }
			set { login = value; }
		}

		public string Password
		{
			get { return password; }
			set { password = value; }
		}

		public string Domain
		{
			get { return string.Empty; }
		}
	}
}
