/*
 * Writes messages to trace listeners and to the Windows event log under the given source.
 * Information entries are dropped while Verbose is false. Verbose starts as true until Service
 * sets it from Setup.
 */
using System;
using System.Diagnostics;

namespace Alvono.Obretix
{
	
	public class Log
	{
		private static bool verbose;

		public static bool Verbose
		{
			get 
			{
				return verbose;
			}
			set 
			{
				verbose = value;
			}
		}
		
		static Log()
		{
			verbose = true;
		}

		public static void Report(string source, string message, EventLogEntryType type)
		{
			if (type == System.Diagnostics.EventLogEntryType.Information && !Verbose) 
			{
				return;
			}
			
			Trace.WriteLine(String.Format("{0} {1}: {2}", DateTime.Now, type, message));
			
			EventLog.WriteEntry(source, message, type);
		}
	}
}
