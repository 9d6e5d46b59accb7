using System;
using System.Collections;

namespace Alvono.Net
{
	/// <summary>
	/// TCP/IP PROTOCOL COMMAND
	/// </summary>
	public class Command: ICommand
	{
		private TextProtocol protocol;
		protected String text;
		private ArrayList response;

		/// <summary>
		/// Command actual text to be sent to the server.
		/// </summary>
		public virtual String Text
		{
			get { return this.text; }
		}
		
		/// <summary>
		/// Command string to be shown in logs and trace windows.
		/// By default it's equal to Text but we may need to hide something confidential,
		/// say, user passwords.
		/// </summary>
		public virtual String TraceText
		{
			get { return this.text; }
		}


		/// <summary>
		/// The response received from the server
		/// </summary>
		public string[] Response
		{
			get
			{
				string[] strings = new string[response.Count];
				this.response.CopyTo(strings);
				return strings;
			}
		}


		/// <summary>
		/// Object that handles sending this command to the server
		/// </summary>
		protected TextProtocol Protocol
		{
			get { return protocol; }
		}


		/// <summary>
		/// Returns true if the command needs to wait for some response from the server,
		/// false when everything's ready for sending.
		/// </summary>
		public virtual bool IsWaiting
		{
			get { return this.response.Count == 0; }
		}

		#region Constructor and other methods
		/// <summary>
		/// Creates a command object
		/// </summary>
		/// <param name="protocol">The protocol that will send the command</param>
		/// <param name="text">Command text to be sent to the server</param>
		public Command(TextProtocol protocol, string text)
		{
			this.protocol = protocol;
			this.text = text;
			this.response = new ArrayList();
		}


		/// <summary>
		/// Called by the protocol before sending the command to the server
		/// </summary>
		public virtual void OnSend()
		{
		}


		/// <summary>
		/// Processes response lines
		/// </summary>
		/// <param name="line">Response line</param>
		public virtual void OnReceived(string line)
		{
			AppendResponse(line);
		}


		/// <summary>
		/// Called by the protocol upon command execution
		/// </summary>
		public virtual void OnExecuted()
		{
		}


		/// <summary>
		/// Adds line to response
		/// </summary>
		/// <param name="line">A string representing one line of the response</param>
		protected void AppendResponse(string line)
		{
			if (line != null)
				this.response.Add(line);
		}
		#endregion
	}
}
