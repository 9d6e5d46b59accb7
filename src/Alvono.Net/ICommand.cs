namespace Alvono.Net
{
	/// <summary>
	/// Part of Alvono.Net library.
	/// 
	/// Represents a textual protocol command.
	/// Provides command communication mechanism.
	/// </summary>
	public interface ICommand
	{
		/// <summary>
		/// Command actual text to be sent to the server.
		/// </summary>
		string Text { get; }
		

		/// <summary>
		/// Command string to be shown in logs and trace windows.
		/// By default it's equal to Text but we may need to hide something confidential,
		/// say, user passwords.
		/// </summary>
		string TraceText { get; }


		/// <summary>
		/// The response received from the server
		/// </summary>
		string[] Response { get; }


		/// <summary>
		/// Returns true if the command needs to wait for some response from the server,
		/// false when everything's ready for sending.
		/// </summary>
		bool IsWaiting { get; }


		/// <summary>
		/// Adds line to response
		/// </summary>
		/// <param name="line">Response line</param>
		void OnReceived(string line);


		/// <summary>
		/// Called by the protocol before sending the command to the server
		/// </summary>
		void OnSend();


		/// <summary>
		/// Called by the protocol upon command execution
		/// </summary>
		void OnExecuted();
	}
}
