/*
 * Names a machine, with an empty name meaning the local one. Equality and hashing are
 * case-sensitive, while IsLocal compares case-insensitively, so a name that differs only in case
 * from the machine name is local yet not equal to the default instance.
 */
using System;

namespace Alvono.Obretix
{
	public class HostName : IComparable
	{
		string name;

		public HostName() : this(String.Empty)
		{
		}

		public HostName(string name)
		{
			if (name != String.Empty) this.name = name;
			else this.name = System.Environment.MachineName;
		}

		public bool IsLocal
		{
			get { return String.Compare(name, System.Environment.MachineName, true) == 0; }
		}

		public string Name
		{
			get { return name; }
		}

		public override bool Equals(object obj)
		{
			if (obj != null && GetType() == obj.GetType())
			{
				HostName destinationName = (HostName)obj;
				return this.name == destinationName.name;
			}
			return false;
		}

		public override int GetHashCode()
		{
			return name.GetHashCode();
		}

		public override string ToString()
		{
			return name;
		}

		public int CompareTo(object obj)
		{
			HostName other = obj as HostName;
			return name.CompareTo(other != null ? other.name : obj);
		}
	}
}
