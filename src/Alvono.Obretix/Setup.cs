/*
 * Loads and saves the service settings in HKLM, on the local machine or a remote one. Scalar
 * options live under ObretixKey\Setup, and each mailbox has a GUID-named subkey under POP3, read
 * together with the SMTP key by MailBoxSetup. Setters raise IsChanged; Load and Save clear it.
 * Save writes everything, prunes subkeys that are no longer referenced and restarts a running
 * service. Current is a lazily built local instance that the whole process shares.
 */
using System;
using System.IO;
using System.Collections;
using Microsoft.Win32;
using Alvono.Obretix.Utility;

namespace Alvono.Obretix
{
	public class Setup
	{

		public const string ObretixKey = @"SOFTWARE\Virtual Moon\Obretix";
		private const string SetupKey = "Setup";
		private const string POP3Key = "POP3";
		private const string SMTPKey = "SMTP";
		
		private const string IntervalValue = "Interval";
		private const string SessionTimeoutValue = "SessionTimeout";
		private const string VerboseValue = "Verbose";
		private const string DisableReportingValue = "DisableReporting";
		private const string DisableConcurrentConnectionsValue = "DisableConcurrentConnections";
		private const string Pop3CommandDelayValue = "Pop3CommandDelay";
		private const string NextMessageDelayValue = "NextMessageDelay";
		
		/// <summary>
		/// Replaced by Load, which reads the stored value.
		/// </summary>
		private bool verboseLog = true;
		private bool disableReporting;
		private bool disableConcurrentConnections;
		private TimeSpan schedulerInterval;
		private TimeSpan sessionTimeout;
		private TimeSpan pop3CommandDelay;
		private TimeSpan nextMessageDelay;
		private bool isChanged;
		private string hostName;
		private bool isLocal;
		private Hashtable mailboxes;
		private RegistryKey root;
		private static Setup current;
					
		public bool VerboseLog
		{
			get	
			{ 
				return verboseLog; 
			}
			set	
			{ 
				verboseLog = value; 
				isChanged = true; 
			}
		}
		
		public bool DisableReporting 
		{
			get	
			{ 
				return disableReporting; 
			}
			set	
			{ 
				disableReporting = value; 
				isChanged = true; 
			}
		}

		public bool DisableConcurrentConnections 
		{
			get	
			{ 
				return disableConcurrentConnections; 
			}
			set	
			{ 
				disableConcurrentConnections = value; 
				isChanged = true; 
			}
		}

		public TimeSpan SchedulerInterval
		{
			get	
			{ 
				return schedulerInterval; 
			}
			set	
			{ 
				schedulerInterval = value; 
				isChanged = true; 
			}
		}
		
		public TimeSpan SessionTimeout
		{
			get 
			{ 
				return sessionTimeout; 
			}
			set 
			{ 
				sessionTimeout = value; 
				isChanged = true; 
			}
		}

		public TimeSpan Pop3CommandDelay
		{
			get 
			{ 
				return pop3CommandDelay; 
			}
			set 
			{ 
				pop3CommandDelay = value; 
				isChanged = true; 
			}
		}

		public TimeSpan NextMessageDelay
		{
			get 
			{ 
				return nextMessageDelay; 
			}
			set 
			{ 
				nextMessageDelay = value; 
				isChanged = true; 
			}
		}

		public bool IsChanged
		{
			get	
			{ 
				return isChanged; 
			}
		}
		
		public string HostName
		{
			get	
			{ 
				return hostName; 
			}
		}

		public string DisplayHostName
		{
			get 
			{
				return isLocal ? "My Computer" : HostName;
			}
		}

		public bool IsLocal
		{
			get 
			{
				return isLocal;
			}
		}
		
		public Hashtable MailBoxes
		{
			get	
			{
				return mailboxes;
			}
		}


		public Setup()
		{
			isLocal = true;
			// "." stands for the local host here; Save hands it to HostName to find the service.
			hostName = ".";
			root = Registry.LocalMachine;
			Load();
		}

		public Setup(string hostName)
		{
			isLocal = false;
			this.hostName = hostName;
			// Remote access goes through the remote registry, and Load reads from that base key.
			root = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, hostName);
			
			Load();
		}

		private void Load()
		{
			mailboxes = new Hashtable();
			
			// May be null when the Setup key does not exist; the SafeRegistry reads below receive
			// it as it is.
			RegistryKey rsetup = root.OpenSubKey(Path.Combine(ObretixKey, SetupKey), false);

			verboseLog = SafeRegistry.ReadBool(rsetup, VerboseValue, false);
			disableConcurrentConnections = SafeRegistry.ReadBool(rsetup, DisableConcurrentConnectionsValue, false);
			disableReporting = SafeRegistry.ReadBool(rsetup, DisableReportingValue, false);

			// The interval and timeout are stored as whole minutes, and the delays as
			// milliseconds. The defaults passed are 1 minute, 5 minutes, 0 ms and 0 ms; for
			// example, Interval = 10 gives a 10-minute schedule.
			schedulerInterval = TimeSpan.FromMinutes(SafeRegistry.ReadInt(rsetup, IntervalValue, 1));
			sessionTimeout = TimeSpan.FromMinutes(SafeRegistry.ReadInt(rsetup, SessionTimeoutValue, 5));
			pop3CommandDelay = TimeSpan.FromMilliseconds(SafeRegistry.ReadInt(rsetup, Pop3CommandDelayValue, 0));
			nextMessageDelay = TimeSpan.FromMilliseconds(SafeRegistry.ReadInt(rsetup, NextMessageDelayValue, 0));

			if (rsetup != null)
			{
				RegistryKey rsmtpsetup = rsetup.OpenSubKey(SMTPKey, false);
				RegistryKey rpop3setup = rsetup.OpenSubKey(POP3Key, false);
				
				// Mailboxes are loaded only when both the POP3 and SMTP subkeys exist; otherwise
				// whichever of them opened is closed.
				if (rsmtpsetup != null && rpop3setup != null)
				{
					string[] subKeys = rpop3setup.GetSubKeyNames();				
					foreach (string key in subKeys)
					{
						// Each POP3 subkey name must parse as a GUID, and new Guid throws on any
						// other name. A null result from MailBoxSetup.Load is skipped.
						MailBox mailbox = MailBoxSetup.Load(new Guid(key), rpop3setup.OpenSubKey(key, false), rsmtpsetup);
						if (mailbox != null)
						{
							// Hashtable.Add throws if two mailboxes have the same Id.
							MailBoxes.Add(mailbox.Id, mailbox);
						}
					}
					
					rpop3setup.Close();
					rsmtpsetup.Close();
				}
				else
				{
					if (rpop3setup != null) rpop3setup.Close();
					if (rsmtpsetup != null) rsmtpsetup.Close();
				}

				rsetup.Close();
			}
			
			isChanged = false;
		}

		/// <summary>
		/// Keeps the subkeys named after a mailbox id in braces or after a router account id, and
		/// deletes the rest. The comparer ignores case, so "{ABC…}" matches the id written as
		/// "{abc…}". Add throws if the same entry is added twice.
		/// </summary>
		private void DeleteUnusedEntries(RegistryKey registry)
		{
			Hashtable usedEntries = new Hashtable(StringComparer.CurrentCultureIgnoreCase);
				
			foreach (MailBox mailbox in MailBoxes.Values)
			{
				usedEntries.Add(mailbox.Id.ToString("b"), mailbox.Id.ToString("b"));
				if (mailbox.Router == null) continue;
				foreach (string accountId in mailbox.Router.AccountIds)
				{
					usedEntries.Add(accountId, accountId);
				}
			}
				
			string[] subKeys = registry.GetSubKeyNames();
			foreach (string subKey in subKeys)
			{
				if (!usedEntries.Contains(subKey))
				{
					registry.DeleteSubKeyTree(subKey);
				}
			}
		}

		public void Save()
		{
			RegistryKey rsetup = root.CreateSubKey(Path.Combine(ObretixKey, SetupKey));

			rsetup.SetValue(VerboseValue, verboseLog);
			rsetup.SetValue(DisableConcurrentConnectionsValue, disableConcurrentConnections);
			rsetup.SetValue(DisableReportingValue, disableReporting);
			// The casts drop fractions, so an interval of 90 seconds is saved as 1 minute.
			rsetup.SetValue(IntervalValue, (int) schedulerInterval.TotalMinutes);
			rsetup.SetValue(SessionTimeoutValue, (int) sessionTimeout.TotalMinutes);
			rsetup.SetValue(Pop3CommandDelayValue, (int) pop3CommandDelay.TotalMilliseconds);
			rsetup.SetValue(NextMessageDelayValue, (int) nextMessageDelay.TotalMilliseconds);
			
			RegistryKey rsmtpsetup = rsetup.CreateSubKey(SMTPKey);
			RegistryKey rpop3setup = rsetup.CreateSubKey(POP3Key);
			
			foreach (MailBox mailbox in MailBoxes.Values)
			{
				MailBoxSetup.Save(mailbox, rpop3setup, rsmtpsetup);
			}
			
			// Pruning runs after every mailbox has been written, so the entries just saved are
			// kept.
			DeleteUnusedEntries(rpop3setup);
			DeleteUnusedEntries(rsmtpsetup);			
			
			rpop3setup.Close();
			rsmtpsetup.Close();
			rsetup.Close();
			
			// Service reads Setup.Current only in its constructor, so a running service has to be
			// restarted to pick up the saved values.
			HostController service = new HostController(new HostName(hostName));
			if (service.IsInstalled && service.IsRunning)
			{
				service.Restart();
			}

			isChanged = false;
		}
		
		/// <summary>
		/// Distinct hosts are found with a linear, case-sensitive Contains and sorted with the
		/// default comparer. The three lists below are built the same way from each mailbox's
		/// Router and skip mailboxes that have none.
		/// </summary>
		public string[] IncomingServers		
		{
			get	
			{
				ArrayList array = new ArrayList();
			
				foreach (MailBox mailbox in MailBoxes.Values)
				{
					if (!array.Contains(mailbox.Host))
					{
						array.Add(mailbox.Host);
					}
				}
				
				string[] result = new string[array.Count];
				
				array.Sort();
				array.CopyTo(result);
				
				return result;
			}
		}

		public string[] DeliveryAddresses
		{
			get 
			{
				ArrayList array = new ArrayList();

				foreach (MailBox mailbox in MailBoxes.Values)
				{
					if (mailbox.Router == null) continue;
					foreach (string address in mailbox.Router.DeliveryAddresses)
					{
						if (!array.Contains(address))
						{
							array.Add(address);
						}
					}
				}
				
				string[] result = new string[array.Count];
				
				array.Sort();
				array.CopyTo(result);
				return result;
			}
		}

		public string[] DomainNames 
		{
			get 
			{
				ArrayList array = new ArrayList();

				foreach (MailBox mailbox in MailBoxes.Values)
				{
					if (mailbox.Router == null) continue;
					foreach (string domain in mailbox.Router.DomainNames)
					{
						if (!array.Contains(domain))
						{
							array.Add(domain);
						}
					}
				}
				
				string[] result = new string[array.Count];
				
				array.Sort();
				array.CopyTo(result);
				return result;
			}
		}

		public string[] OutgoingServers
		{
			get 
			{
				ArrayList array = new ArrayList();

				foreach (MailBox mailbox in MailBoxes.Values)
				{
					if (mailbox.Router == null) continue;
					foreach (string server in mailbox.Router.OutgoingServers)
					{
						if (!array.Contains(server))
						{
							array.Add(server);
						}
					}
				}
				
				string[] result = new string[array.Count];
				
				array.Sort();
				array.CopyTo(result);
				return result;
			}
		}

		/// <summary>
		/// Built on first access against the local machine and reused afterwards; it does not
		/// reload later registry changes.
		/// </summary>
		public static Setup Current 
		{
			get 
			{
				if (current == null)
				{
					current = new Setup();
				}
				return current;
			}
		}
	}
}
