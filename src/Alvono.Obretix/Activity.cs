/*
 * Keeps the live state of a background job in the registry, one key per job GUID. The static
 * Report methods write three things. The first is an active flag with a phase text and a
 * timestamp, through Report. The second is success and failure timestamps and counters, kept in
 * subkeys. The third is a running message count and size. An instance reads this state back,
 * locally or from a remote host, but only after HostController says the service is installed and
 * running. While the shared Disabled flag is set, every writer returns before it touches the
 * registry.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Globalization;
using Alvono.Obretix.Utility;

namespace Alvono.Obretix
{
	public class Activity
	{
		private const string NotInstalledText = "service is not installed";
		private const string NotStartedText = "service is not started";
		private const string IdleText = "idle";
		
		private const string ActivityKey = "Activity";
		private const string SuccessKey = "Success";
		private const string FailureKey = "Failure";

		private const string ActiveValue = "Active";
		private const string StateDescriptionValue = "StateDescription";
		private const string StateEnteredValue = "StateEntered";
		private const string LastValue = "Last";
		private const string CountValue = "Count";
		private const string SizeValue = "Size";

		private bool isActive;
		private string phase;
		private DateTime entered;
		private HostName hostName;
		private HostController controller;
		private Guid id;
		/// <summary>
		/// Static, so one setting covers every caller in the process; Service sets it from
		/// Setup.Current.DisableReporting when it is constructed.
		/// </summary>
		private static bool disabled = false;

		public Activity(HostName hostName, Guid id)
		{
			this.hostName = hostName;
			controller = new HostController(hostName);
			this.id = id;
			// Refreshing here means IsActive, Phase and Entered are filled as soon as the
			// constructor returns.
			Refresh();
		}

		public void Refresh()
		{
			// The controller is refreshed first so that the installed and running checks below use
			// the current service status.
			controller.Refresh();
			
			if (!controller.IsInstalled) 
			{
				isActive = false;
				phase = Activity.NotInstalledText;
			}
			else if (!controller.IsRunning) 
			{
				isActive = false;
				phase = Activity.NotStartedText;
			}
			else 
			{
				RegistryKey rlocalmachine;
				
				if (hostName.IsLocal)
				{
					rlocalmachine = Registry.LocalMachine;
				}
				else
				{
					// A remote host is read through the remote registry base key of that machine,
					// with the host name as its string form.
					rlocalmachine = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, hostName.ToString());
				}
				
				// Opened read-only; the key is null when no Report has run for this id yet.
				RegistryKey rset = rlocalmachine.OpenSubKey(ActivityKeyPath(id), false);
				if (rset != null)
				{
					// Report stores the flag as 1 or 0, so 1 means active and a missing value
					// falls back to 0, which is inactive.
					isActive = ((int) rset.GetValue(ActiveValue, 0)) == 1;
					phase = (string) rset.GetValue(StateDescriptionValue, string.Empty);
					try 
					{
						// Report writes the timestamp as a double in "r" round-trip format under
						// en-US, so it is parsed with the same culture to get the same '.'
						// separator. A missing value makes Double.Parse throw, and the catch then
						// uses the current time.
						entered = new DelphiDateTime(Double.Parse((string)rset.GetValue(StateEnteredValue), CultureInfo.CreateSpecificCulture("en-US"))).AsDateTime;
					}
					catch 
					{
						entered = DateTime.Now;
					}
					finally 
					{
						// Closes the subkey whether or not the parse succeeded.
						rset.Close();
					}
				}
				else
				{
					// With no activity key the job counts as idle, with an empty phase.
					isActive = false;
					phase = string.Empty;
					entered = DateTime.Now;
				}
				
				rlocalmachine.Close();
			}
		}

		public bool IsActive
		{
			get
			{
				return isActive;
			}
		}

		public string Phase 
		{
			get
			{
				return phase;
			}
		}

		public DateTime Entered
		{
			get
			{
				return entered;
			}
		}

		public static bool Disabled
		{
			get 
			{
				return disabled;
			}
			set 
			{
				disabled = value;
			}
		}
		
		/// <summary>
		/// Builds ObretixKey\Activity\{guid}. Format "B" puts the GUID in braces, so every writer
		/// and reader here meets at the same key.
		/// </summary>
		public static string ActivityKeyPath(Guid Id)
		{
			return Path.Combine(Path.Combine(Setup.ObretixKey, Activity.ActivityKey), Id.ToString("B"));
		}

		/// <summary>
		/// Creates the key if it is missing and overwrites all three values. Refresh reads the same
		/// three values back.
		/// </summary>
		private static void Report(Guid id, bool activity, string phase)
		{
			if (Disabled)
			{
				return;
			}

			RegistryKey rlocalmachine = Registry.LocalMachine;
			RegistryKey rkey = rlocalmachine.CreateSubKey(ActivityKeyPath(id));

			rkey.SetValue(ActiveValue, activity ? 1 : 0);
			rkey.SetValue(StateDescriptionValue, phase);

			DelphiDateTime now = new DelphiDateTime(DateTime.Now);
			// Format "r" round-trips the double, so Refresh parses back exactly the value that was
			// written here.
			rkey.SetValue(StateEnteredValue, now.Value.ToString("r", CultureInfo.CreateSpecificCulture("en-US")));

			rkey.Close();
		}

		public static void ReportAction(Guid id, string phase)
		{
			Report(id, true, phase);
		}

		/// <summary>
		/// Stamps Success\Last, then marks the job inactive with the phase "idle; completed
		/// successfully".
		/// </summary>
		public static void ReportSuccess(Guid Id)
		{
			if (Disabled)
			{
				return;
			}

			string path = Path.Combine(ActivityKeyPath(Id), SuccessKey);
			RegistryKey rkey = Registry.LocalMachine.CreateSubKey(path);

			DelphiDateTime now = new DelphiDateTime(DateTime.Now);
			rkey.SetValue(LastValue, now.Value.ToString("r", CultureInfo.CreateSpecificCulture("en-US")));

			rkey.Close();
			Report(Id, false, IdleText + "; completed successfully");
		}

		/// <summary>
		/// Stamps Failure\Last and then counts failures by exception type and message. For example,
		/// two IOExceptions with the message "x" leave the value "x" = 2 under
		/// Failure\System.IO.IOException. It ends by marking the job inactive with the failure
		/// message.
		/// </summary>
		public static void ReportFailure(Guid Id, Exception e)
		{
			if (Disabled)
			{
				return;
			}

			string path = Path.Combine(ActivityKeyPath(Id), FailureKey);

			RegistryKey rkey = Registry.LocalMachine.CreateSubKey(path);
			DelphiDateTime now = new DelphiDateTime(DateTime.Now);
			rkey.SetValue(LastValue, now.Value.ToString("r", CultureInfo.CreateSpecificCulture("en-US")));
			rkey.Close();

			path = Path.Combine(path, e.GetType().FullName);
			
			rkey = Registry.LocalMachine.CreateSubKey(path);
			// A message that has not been seen yet starts from 0, so its first failure stores 1.
			int value = SafeRegistry.ReadInt(rkey, e.Message, 0);
			value = value + 1;
			rkey.SetValue(e.Message, value);
			rkey.Close();

			Report(Id, false, IdleText + "; failed with " + e.Message);
		}

		/// <summary>
		/// Adds to the totals under the Success key and leaves the active state alone. For example,
		/// Count 3 and Size 1000 become 4 and 1500 after a 500-byte message.
		/// </summary>
		public static void ReportMessage(Guid Id, long Size)
		{
			if (Disabled)
			{
				return;
			}

			string path = Path.Combine(ActivityKeyPath(Id), SuccessKey);

			RegistryKey rkey = Registry.LocalMachine.CreateSubKey(path);
			int count = SafeRegistry.ReadInt(rkey, CountValue, 0);
			count++;
			rkey.SetValue(CountValue, count);

			int totalSize = SafeRegistry.ReadInt(rkey, SizeValue, 0);
			totalSize+= (int) Size;

			rkey.SetValue(SizeValue, totalSize);
			rkey.Close();
		}
	}
}
