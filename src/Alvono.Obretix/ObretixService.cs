using System.ServiceProcess;

namespace Alvono.Obretix
{
	/// <summary>
	/// The Windows service ObretixSvc: hands the service manager's start, stop, pause and continue to Service.
	/// </summary>
	public class ObretixService : ServiceBase
	{
		Service service;

		public ObretixService()
		{
			this.ServiceName = Service.ApplicationCode;
			this.CanPauseAndContinue = true;
		}

		protected override void OnStart(string[] args)
		{
			this.service = new Service();
			this.service.Start();
		}

		protected override void OnStop()
		{
			this.service.Stop();
		}

		protected override void OnPause()
		{
			this.service.Pause();
		}

		protected override void OnContinue()
		{
			this.service.Continue();
		}

		static void Main()
		{
			ServiceBase.Run(new ObretixService());
		}
	}
}
