// Stand-in for the maker's licence-file library (Alvono.Licensing.VMI), which cannot be had here.
// It holds only the members that ProductLicense calls and refuses every licence file: IsValid is
// always false, so the product's licence check stays in force.
using System;

namespace Alvono.Licensing.VMI
{
	public class License
	{
		private string fileName;

		public License(string fileName)
		{
			this.fileName = fileName;
		}

		public bool IsValid
		{
			get { return false; }
		}

		public Guid ProductId
		{
			get { return Guid.Empty; }
		}

		public string Name
		{
			get { return String.Empty; }
		}
	}
}
