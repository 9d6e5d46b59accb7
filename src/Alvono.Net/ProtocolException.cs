using System;

namespace Alvono.Net
{
	/// <summary>
	/// Exception of protocol errors
	/// </summary>
	public class ProtocolException : ApplicationException
	{
		/// <summary>
		/// Initializes a new instance of the ProtocolException class.
		/// </summary>
		/// <param name="message">Message to be shown in the exception window.</param>
		/// <param name="protocol">Protocol that caused this exception.</param>
		public ProtocolException(String message, TextProtocol protocol)
			:base(String.Format("Connection to {0} reported protocol error. {1}", protocol, message))
		{
		}
	}
}
