/*
 * Keeps per-message flags under ObretixKey\Records\<mailbox guid>\<uniqueId>. The default value of
 * the key marks the message as completed, and each named value marks one address. A null uniqueId
 * makes every read false and every write do nothing.
 */
using System;
using System.Xml;
using Microsoft.Win32;
using Alvono.Obretix.Utility;

namespace Alvono.Obretix
{
	public class MessageRecords
	{
		private Guid mailboxId;
		private string uniqueId;
		
		public MessageRecords(Guid mailboxId, string uniqueId)
		{
			this.mailboxId = mailboxId;
			this.uniqueId = uniqueId;
		}

		public bool IsCompleted
		{
			get 
			{
				return uniqueId != null && SafeRegistry.ReadBool(OpenRegistry(false), string.Empty, false);
			}
			set 
			{
				if (uniqueId != null)
				{
					RegistryKey rkey = OpenRegistry(true);
					rkey.SetValue(string.Empty, value);
					rkey.Close();
				}
			}
		}

		public bool this[string address]
		{
			get 
			{
				return uniqueId != null && SafeRegistry.ReadBool(OpenRegistry(false), address, false);
			}
			set 
			{
				if (uniqueId != null)
				{
					RegistryKey rkey = OpenRegistry(true);
					rkey.SetValue(address, value);
					rkey.Close();
				}
			}
		}
		
		/// <summary>
		/// Writing uses CreateSubKey, so the key appears on the first set; reading opens it
		/// read-only.
		/// </summary>
		private RegistryKey OpenRegistry(bool writable)
		{
			string path = RegistryPath(mailboxId) + @"\" + uniqueId;
			if (writable)
			{
				return Registry.LocalMachine.CreateSubKey(path);
			}
			else
			{			
				return Registry.LocalMachine.OpenSubKey(path, false);
			}
		}
		
		private static string RegistryPath(Guid mailboxId)
		{
			return Setup.ObretixKey + @"\Records\" + XmlConvert.ToString(mailboxId);
		}
		
		/// <summary>
		/// Deletes every message subkey of the mailbox but keeps the mailbox key itself, creating
		/// that key if it is missing.
		/// </summary>
		public static void Clear(Guid mailboxId)
		{
			RegistryKey rkey = Registry.LocalMachine.CreateSubKey(RegistryPath(mailboxId));
			
			string[] keys = rkey.GetSubKeyNames();
			foreach (string key in keys)
			{
				rkey.DeleteSubKeyTree(key);
			}
			
			rkey.Close();
		}
	}
}
