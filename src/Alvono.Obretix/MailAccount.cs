/*
 * Holds one destination mailbox: its SMTP server settings, address and credentials, identified by
 * a Guid that stays fixed for the account's life. It serves both as SMTP settings and as
 * credentials, and its Domain is always empty.
 */
using System;

using Alvono.Obretix.Mail;
using Alvono.Mail.Smtp;
using Alvono.Security;

namespace Alvono.Obretix
{
	public class MailAccount : ISmtpSettings, ICredentials
	{
		Guid id;
		public bool Disabled;
		public string Name;

		string host;
		int port;
		bool useSsl;
		public string Address;
		string login;
		string password;

		public Guid Id
		{
			get { return id; }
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
				// Only ports within the IPEndPoint range, 0 to 65535, are accepted; any other
				// value throws.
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

		public bool IsDynamic
		{
			get { return Address.IndexOf("*") >= 0; }
		}

		public string DomainName
		{
			get
			{
				// Takes the text after the first at sign only when that sign is neither first nor
				// last, so user@host gives host, while a leading or trailing at sign gives an
				// empty string.
				int atIndex = Address.IndexOf("@");
				if (atIndex > 0 && atIndex < Address.Length - 1) return Address.Substring(atIndex + 1);
				return string.Empty;
			}
		}

		public MailAccount(Guid id)
		{
			this.id = id;
		}

		public MailAccount(string name, string host, int port, bool useSsl, string address)
		{
			// This constructor always creates a new Guid, so two accounts built from equal
			// settings still have different ids.
			this.id = Guid.NewGuid();

			Name = name;
			Host = host;
			Port = port;
			UseSsl = useSsl;
			Address = address;
		
			login = string.Empty;
			password = string.Empty;
		}

		public Address GetAddress()
		{
			return new Address(this.Name, this.Address);
		}

		public override string ToString()
		{
			return this.GetAddress().Encode();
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
