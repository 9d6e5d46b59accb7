/*
 * Schedules the mailbox polling. The constructor builds stopped timers from Setup.Current.
 * DisableConcurrentConnections gives one timer that polls each enabled mailbox in turn; otherwise
 * each enabled mailbox gets its own timer. Start checks the license and then fires the timers at
 * once and every interval after that. Pause parks them, and Stop also blocks new sessions and
 * terminates the running ones. The timer threads and Stop share the sessions list under a lock.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;

namespace Alvono.Obretix
{
	public class Service
	{
		public const int MajorVersion = 5;
		public const int MinorVersion = 1;
		public const string ApplicationCode = "ObretixSvc";

		ArrayList timers;
		ArrayList sessions;
		TimeSpan interval;
		bool stopRequested = true; // until a licensed Start, so that Continue cannot start the timers' sessions

		public static string VersionCode 
		{
			get 
			{
				System.Reflection.AssemblyName assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName();
				return String.Format("{0}/{1}", assemblyName.Name, assemblyName.Version.ToString(3));
			}
		}
		
		public Service()
		{
			Log.Verbose = Setup.Current.VerboseLog;
			Activity.Disabled = Setup.Current.DisableReporting;
			interval = Setup.Current.SchedulerInterval;
			
			sessions = new ArrayList();
			timers = new ArrayList(Setup.Current.MailBoxes.Values.Count);
			
			if (Setup.Current.DisableConcurrentConnections) 
			{
				// An infinite due time creates the timer without firing it; it starts only when
				// Start or Continue calls Change.
				Timer timer = new Timer(new TimerCallback(ExecuteAll), null, Timeout.InfiniteTimeSpan, interval);
				timers.Add(timer);
			}
			else
			{
				foreach (MailBox mailbox in Setup.Current.MailBoxes.Values)
				{
					if (!mailbox.Disabled)
					{
						Timer timer = new Timer(new TimerCallback(ExecuteMailbox), mailbox, Timeout.InfiniteTimeSpan, interval);
						timers.Add(timer);
					}
				}
			}
		}
		
		~Service()
		{
			if (timers != null)
			{
				foreach (Timer timer in timers)
				{
					timer.Dispose();
				}
				
				timers.Clear();
			}
		}

		public void Start()
		{
			ProductLicense license = new ProductLicense(new HostName());
			if (license.IsValid)
			{
				Log.Report(ApplicationCode, String.Format("{0} licensed for {1}", VersionCode, license.Details.Name), System.Diagnostics.EventLogEntryType.Information);
				
				// The flag is cleared before the timers are released, so their first callbacks are
				// allowed to run.
				stopRequested = false;
				foreach (Timer timer in timers)
				{
					timer.Change(TimeSpan.Zero, interval);
				}
			}
			else
			{
				ReportUnlicensed();
			}
		}

		public void Pause()
		{
			foreach (Timer timer in timers)
			{
				timer.Change(Timeout.InfiniteTimeSpan, interval);
			}
		}

		public void Continue()
		{
			foreach (Timer timer in timers)
			{
				timer.Change(TimeSpan.Zero, interval);
			}
		}

		public void Stop()
		{
			stopRequested = true;
			Pause();
			
			// Locked because the timer callbacks add and remove sessions on their own threads.
			lock (sessions)
			{
				foreach (Session session in sessions)
				{
					session.Terminate();
				}
			}
		}

		private void ExecuteMailbox(object state)
		{
			if (!stopRequested)
			{
				Session session = new Session((MailBox) state);

				lock (sessions)
				{
					sessions.Add(session);
				}
		
				// Runs outside the lock, so Stop can take the lock and call Terminate on a session
				// while it is executing.
				session.Execute();

				lock (sessions)
				{
					sessions.Remove(session);
				}
			}
		}

		/// <summary>
		/// stopRequested is checked for each mailbox, so a Stop during a pass skips the mailboxes
		/// still to come.
		/// </summary>
		private void ExecuteAll(object state)
		{
			foreach (MailBox mailbox in Setup.Current.MailBoxes.Values)
			{
				if (!mailbox.Disabled)
				{
					ExecuteMailbox(mailbox);
				}
			}
		}
		
		private void ReportUnlicensed()
		{
			Log.Report(ApplicationCode, String.Format("Unlicensed copy of {0}. Please activate the product with the license certificate. More details at http://www.vendor.example/obretix/", VersionCode), EventLogEntryType.Error);
		}
	}
}
