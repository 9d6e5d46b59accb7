/*
 * Controls the ObretixSvc service on a named machine through one ServiceController. It reports
 * which actions the current state allows and provides start, stop and a restart that runs in the
 * background; Refresh is needed to see status changes made elsewhere.
 */
using System;
using System.ServiceProcess;
using System.Threading;

namespace Alvono.Obretix
{
	public class HostController
	{
		const int WaitTimeout = 3;

		ServiceController controller;

		public HostController(HostName hostName)
		{
			this.controller = new ServiceController("ObretixSvc", hostName.Name); 
		}

		public void Refresh()
		{
			controller.Refresh();
		}

		public bool IsInstalled
		{
			get
			{
				try
				{
					// Reading Status throws when the service is not installed on that machine, so
					// any exception here means not installed.
					ServiceControllerStatus status = controller.Status;
					return true;
				}
				catch
				{
					return false;
				}
			}
		}

		public bool IsRunning
		{
			get { return IsInstalled && Status == ServiceControllerStatus.Running; }
		}

		public bool CanRestart
		{
			get { return IsRunning; }
		}

		public bool CanStart
		{
			get { return IsInstalled && Status == ServiceControllerStatus.Stopped; }
		}

		public bool CanStop
		{
			get { return IsRunning; }
		}

		public ServiceControllerStatus Status
		{
			get { return controller.Status; }
		}

		public void Restart()
		{
			// Restart returns at once; the background thread stops the service, waits up to
			// WaitTimeout minutes for it to stop, then starts it, and ignores any error.
			Thread thread = new Thread(new ThreadStart(RestartService));
			thread.IsBackground = true;
			thread.Start();
		}

		void RestartService()
		{
			try
			{
				controller.Stop();
				controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(WaitTimeout));
				controller.Start();
			}
			catch { }
		}

		public void Start()
		{
			controller.Start();
		}

		public void Stop()
		{
			controller.Stop();
		}
	}
}
