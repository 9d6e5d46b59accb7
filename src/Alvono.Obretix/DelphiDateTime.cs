/*
 * Converts between DateTime and a day count stored as a double from the reference day, with whole
 * days before the point and the time of day after it, so 1.5 is the reference day plus thirty-six
 * hours.
 */
using System;

namespace Alvono.Obretix
{
	public class DelphiDateTime
	{
		DateTime reference = new DateTime(1899, 12, 30, 0, 0, 0, 0);
		DateTime asDateTime;

		public double Value
		{
			get { return (asDateTime - reference).TotalDays; }
		}

		public DateTime AsDateTime
		{
			get { return asDateTime; }
		}

		public DelphiDateTime(DateTime value)
		{
			asDateTime = value;
		}

		public DelphiDateTime(double value)
		{
			asDateTime = reference.AddDays(value);
		}
	}
}
