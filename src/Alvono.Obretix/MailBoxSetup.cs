/*
 * Reads and writes mail account and mailbox settings as values under registry subkeys named by
 * Guid. Login and password are stored as hex text from Encryption and decoded on load, while other
 * values go through SafeRegistry with defaults. Loading a mailbox also loads the account named by
 * ForwardTo from the SMTP key and builds its router, so the SMTP accounts must be readable when a
 * mailbox is loaded.
 */
using System;
using Microsoft.Win32;
using Alvono.Obretix.Utility;

namespace Alvono.Obretix
{
	public class MailAccountSetup
	{
		public const string EMailValue = "E-mail";
		public const string DisabledValue = "Disabled";
		public const string NameValue = "Name";
		public const string PortValue = "Port";
		public const string UseSslValue = "UseSsl";
		public const string ServerValue = "Server";
		public const string LoginValue = "Login";
		public const string PasswordValue = "Password";

		/// <summary>
		/// Missing values fall back to the defaults given, e.g. port 25 from
		/// SMTPProtocol.DefaultPort. The key passed in is closed once read, so the caller must not
		/// use it afterwards.
		/// </summary>
		public static MailAccount Load(Guid Id, RegistryKey Registry)
		{	
			MailAccount account = new MailAccount(Id);
			
			account.Address = SafeRegistry.ReadString(Registry, EMailValue, "");
			account.Disabled = SafeRegistry.ReadBool(Registry, DisabledValue, false);
			account.Name = SafeRegistry.ReadString(Registry, NameValue, "");
			account.Port = SafeRegistry.ReadInt(Registry, PortValue, Mail.SMTPProtocol.DefaultPort);
			account.Host = SafeRegistry.ReadString(Registry, ServerValue, "");
			account.Login = Encryption.DecryptHex(SafeRegistry.ReadString(Registry, LoginValue, ""));
			account.Password = Encryption.DecryptHex(SafeRegistry.ReadString(Registry, PasswordValue, ""));
			account.UseSsl = SafeRegistry.ReadBool(Registry, UseSslValue, false);
			if (Registry != null) Registry.Close();
			
			return account;
		}
				
		public static void Save(MailAccount account, RegistryKey registrySmtp)
		{	
			// The subkey name is the Guid in braces, the same form MailBoxSetup writes for
			// UndeliverablesTo. Disabled goes in as 1 or 0, while UseSsl goes in as a bool.
			RegistryKey rsetup = registrySmtp.CreateSubKey(account.Id.ToString("B"));
		
			rsetup.SetValue(EMailValue, account.Address);
			rsetup.SetValue(DisabledValue, account.Disabled ? 1 : 0);
			rsetup.SetValue(NameValue, account.Name);
			rsetup.SetValue(PortValue, account.Port);
			rsetup.SetValue(ServerValue, account.Host);
			rsetup.SetValue(LoginValue, Encryption.EncryptHex(account.Login));
			rsetup.SetValue(PasswordValue, Encryption.EncryptHex(account.Password));
			rsetup.SetValue(UseSslValue, account.UseSsl);
			
			rsetup.Close();
		}
	}

	public class MailBoxSetup
	{
		public const string DisabledValue = "Disabled";
		public const string LoginValue = "Login";
		public const string ForwardToValue = "ForwardTo";
		public const string NameValue = "Name";
		public const string PasswordValue = "Password";
		public const string PortValue = "Port";
		public const string UseSslValue = "UseSsl";
		public const string ServerValue = "Server";
		public const string UndeliverablesToValue = "UndeliverablesTo";
		public const string DoNotClean = "DoNotClean";

		public static MailBox Load(Guid Id, RegistryKey Registry, RegistryKey RegistrySMTP)
		{
			// Returns null unless both keys are given. The mailbox key is closed at the end, while
			// the SMTP key stays open for the caller.
			if (Registry != null && RegistrySMTP != null)
			{
				MailBox result = new MailBox(Id);
			
				result.Disabled = SafeRegistry.ReadBool(Registry, DisabledValue, false);
				result.Login = Encryption.DecryptHex(SafeRegistry.ReadString(Registry, LoginValue, ""));
				result.Name = SafeRegistry.ReadString(Registry, NameValue, "");
				result.Password = Encryption.DecryptHex(SafeRegistry.ReadString(Registry, PasswordValue, ""));
				// 110 is the usual POP3 port.
				result.Port = SafeRegistry.ReadInt(Registry, PortValue, 110);
				result.Host = SafeRegistry.ReadString(Registry, ServerValue, "");
				result.LeaveMessages = SafeRegistry.ReadBool(Registry, DoNotClean, false);
				result.UseSsl = SafeRegistry.ReadBool(Registry, UseSslValue, false);
			
				// A dynamic forward account gets a TemplateRouter, with an undeliverables account
				// if one is set, and any other account gets a MailBoxRouter. An empty ForwardTo
				// leaves Router null, which makes GetDeliveries throw.
				string forwardTo = SafeRegistry.ReadString(Registry, ForwardToValue, "");
				if (forwardTo != "")
				{
					// new Guid throws FormatException if the stored text is not a Guid.
					MailAccount account = MailAccountSetup.Load(new Guid(forwardTo), RegistrySMTP.OpenSubKey(forwardTo, false));
					if (account.IsDynamic)
					{
						string undeliverablesTo = SafeRegistry.ReadString(Registry, UndeliverablesToValue, "");
						if (undeliverablesTo != "")
						{
							MailAccount unaccount = MailAccountSetup.Load(new Guid(undeliverablesTo), RegistrySMTP.OpenSubKey(undeliverablesTo, false));
							result.Router = new TemplateRouter(account, unaccount);
						}
						else
						{
							result.Router = new TemplateRouter(account);
						}
					}
					else
					{
						result.Router = new MailBoxRouter(account);
					}
				}
				Registry.Close();
			
				return result;
			}
			else 
			{
				return null;
			}
		}
				
		public static void Save(MailBox mailbox, RegistryKey registryPop3, RegistryKey registrySmtp)
		{	
			RegistryKey rsetup = registryPop3.CreateSubKey(mailbox.Id.ToString("B"));
		
			rsetup.SetValue(DisabledValue, mailbox.Disabled ? 1 : 0);
			rsetup.SetValue(LoginValue, Encryption.EncryptHex(mailbox.Login));
			rsetup.SetValue(NameValue, mailbox.Name);
			rsetup.SetValue(PasswordValue, Encryption.EncryptHex(mailbox.Password));
			rsetup.SetValue(PortValue, mailbox.Port);
			rsetup.SetValue(ServerValue, mailbox.Host);
			// ForwardTo takes the router's Id text, which Load later parses as a Guid and opens as
			// a subkey name.
			rsetup.SetValue(ForwardToValue, mailbox.Router != null ? mailbox.Router.Id : "");
			rsetup.SetValue(DoNotClean, mailbox.LeaveMessages);
			rsetup.SetValue(UseSslValue, mailbox.UseSsl);
			
			// UndeliverablesTo is written only for a TemplateRouter that has an undeliverables
			// account and is removed otherwise, so an old value is not read back after the router
			// changes. DeleteValue with false does not throw when the value is absent.
			if (mailbox.Router is TemplateRouter && ((TemplateRouter) mailbox.Router).Undeliverable != null)
			{
				rsetup.SetValue(UndeliverablesToValue, ((TemplateRouter) mailbox.Router).Undeliverable.Id.ToString("B"));
			}
			else
			{
				rsetup.DeleteValue(UndeliverablesToValue, false);
			}

			rsetup.Close();
			// The router is given the SMTP key after the mailbox key has been closed.
			if (mailbox.Router != null) mailbox.Router.Save(registrySmtp);
		}
	}
}
