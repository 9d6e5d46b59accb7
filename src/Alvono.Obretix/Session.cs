/*
 * Runs one POP3 transfer session for a mailbox. A worker thread logs in, downloads each message to
 * a temporary file and hands it to the deliveries the mailbox returns, then deletes it once every
 * delivery has succeeded, unless the mailbox keeps messages. The calling thread waits in Execute
 * as a watchdog and ends the worker when no activity has been seen for longer than the session
 * timeout. POP3 and SMTP protocol events and each finished message move lastActivity forward.
 * MessageRecords, keyed by mailbox and message id, record which recipients already have a message,
 * so a failed session can be repeated without duplicate deliveries.
 */
using Alvono.Obretix.Mail;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using Alvono.Mail.Pop3;

namespace Alvono.Obretix
{
	public class Session
	{
		static readonly string LogSource = "ObretixSvc";

		MailBox mailbox;
		/// <summary>
		/// The thread is created once per Session, and a .NET thread can be started only once, so
		/// each Session can run Execute successfully only one time.
		/// </summary>
		Thread thread;

		MailBoxStatistic total;
		DateTime lastActivity;

		/// <summary>
		/// Terminate sets this flag and the worker reads it before each message; it is volatile so
		/// the worker sees the change without locking.
		/// </summary>
		volatile bool stopRequested;

		public Session(MailBox mailbox)
		{
			this.mailbox = mailbox;
			thread = new Thread(new ThreadStart(thread_Start));
		}

		public void Execute()
		{
			// When another session holds the lock, TryEnter fails and the whole try/finally is
			// skipped, so Execute returns at once and Exit runs only when the lock was taken.
			if (Monitor.TryEnter(mailbox)) // only one session per mailbox allowed
			try
			{
				lastActivity = DateTime.Now;
				stopRequested = false;
				thread.Start();

				while (thread.IsAlive)
				{
					// For example, with a five-minute timeout and no protocol event or finished
					// message for longer than that, the watchdog logs a warning and terminates the
					// worker.
					TimeSpan idle = DateTime.Now - lastActivity;

					if (idle > Setup.Current.SessionTimeout)
					{
						Log.Report(LogSource, String.Format("Mail transfer session for {0} does not respond within defined timeout. Aborting.", mailbox.Name), EventLogEntryType.Warning);

						Terminate();
						break;
					}

					Thread.Sleep(100);
				}
			}
			finally
			{
				Monitor.Exit(mailbox);				
			}
		}

		public void Terminate()
		{
			stopRequested = true;

			// The worker gets five seconds to stop at a message boundary before it is aborted.
			if (thread.IsAlive && !thread.Join(5000)) thread.Abort();
		}

		void thread_Start()
		{
			try
			{
				TransferMailbox();
			}
			catch (Exception e)
			{
				StringBuilder buffer = new StringBuilder();

				// The helper methods wrap failures in ApplicationException with a readable
				// message, so only other exceptions get a stack trace; inner messages are appended
				// in both cases.
				if (e is ApplicationException)
				{
					buffer.Append(e.Message);
				}
				else
				{
					buffer.AppendFormat("{0}\nException stack:\n{1}", e.Message, e.StackTrace);
				}

				Exception inner = e;
				while (inner.InnerException != null)
				{
					buffer.AppendFormat(" {0}", inner.InnerException.Message);
					inner = inner.InnerException;
				}

				Activity.ReportFailure(mailbox.Id, e);
				Log.Report(LogSource, buffer.ToString(), EventLogEntryType.Error);
			}
		}

		void protocol_ReportActivity(object sender, EventArgs e)
		{
			lastActivity = DateTime.Now;
		}

		void TransferMailbox()
		{
			Log.Report(LogSource, String.Format("Started mail transfer session for {0}.", mailbox.Name), EventLogEntryType.Information);

			Pop3Protocol pop3 = new Pop3Protocol(mailbox, Setup.Current.Pop3CommandDelay);
			pop3.ReportActivity += new EventHandler(protocol_ReportActivity);

			try
			{
				Login(pop3);
				total = GetStatistic(pop3);

				Log.Report(LogSource, String.Format("Connected successfully to {0}. {1} message{2} ({3} B) awaiting.", mailbox.Name, total.Count, total.Count == 1 ? String.Empty : "s", total.Size), EventLogEntryType.Information);

				TimeSpan keepAliveInterval = TimeSpan.FromSeconds(30);
				// The timer first fires after 30 seconds and then every 30 seconds, and it sends a
				// keep-alive only when no command is running, such as while deliveries are in
				// progress.
				Timer keepAliveTimer = new Timer(new TimerCallback(pop3_KeepAlive), pop3, keepAliveInterval, keepAliveInterval);

				try
				{
					// Message numbers start at zero here; reports and errors show messageNumber +
					// 1.
					for (int messageNumber = 0; (messageNumber < total.Count) && (!stopRequested); messageNumber++)
					{
						TransferMessage(pop3, messageNumber);
						lastActivity = DateTime.Now;

						if (Setup.Current.NextMessageDelay > TimeSpan.Zero)
						{
							Thread.Sleep(Setup.Current.NextMessageDelay);
						}
					}

					// update mailbox statistics to see if messages were left because they were delivered already
					total = GetStatistic(pop3);

					// if every message was processed, delete records
					if (total.Count == 0) MessageRecords.Clear(mailbox.Id);
				}
				finally
				{
					// dispose the keep alive timer
					keepAliveTimer.Dispose();
				}
			}
			catch
			{
				// the error ends the session: drop the connection without QUIT, which a server that does not answer
				// would hold up; messages it leaves marked for deletion are deleted by the next session as delivered
				((TcpClient)pop3).Close();
				throw;
			}

			// Logout and the success report run only when the transfer finished without an
			// exception.
			Logout(pop3);
			Activity.ReportSuccess(mailbox.Id);

			Log.Report(LogSource, String.Format("Finished mail transfer session for {0}.", mailbox.Name), EventLogEntryType.Information);
		}

		void pop3_KeepAlive(object stateInfo)
		{
			try
			{
				Pop3Protocol pop3 = stateInfo as Pop3Protocol;
				if ((pop3 != null) && (!pop3.IsExecuting)) pop3.KeepAlive();
			}
			catch {}
		}

		void Login(Pop3Protocol pop3)
		{
			try
			{
				Activity.ReportAction(mailbox.Id, "logging in");
				pop3.Open();
			}
			catch (Exception e)
			{
				throw new ApplicationException(String.Format("Can not connect to {0}.", mailbox.Name), e);
			}
		}

		void Logout(Pop3Protocol pop3)
		{
			try
			{
				Activity.ReportAction(mailbox.Id, "logging out");
				pop3.Close();
			}
			catch (Exception e)
			{
				throw new ApplicationException(String.Format("Can not disconnect from {0}.", mailbox.Name), e);
			}
		}

		MailBoxStatistic GetStatistic(Pop3Protocol pop3)
		{
			try
			{
				Activity.ReportAction(mailbox.Id, "retrieving statistics"); 
				return new MailBoxStatistic(pop3.Count, pop3.Size);
			}
			catch (Exception e)
			{
				throw new ApplicationException(String.Format("Can not retrieve mailbox statistics from {0}.", mailbox.Name), e);
			}
		}

		string GetMessageId(Pop3Protocol pop3, int messageNumber)
		{
			try
			{
				Activity.ReportAction(mailbox.Id, String.Format("querying message {0} of {1}", messageNumber + 1, total.Count));
				return pop3.GetMessageData(messageNumber).Id;
			}
			catch (Exception e)
			{
				throw new ApplicationException(String.Format("Can not get unique identifier of message #{0} from {1}.", messageNumber + 1, mailbox.Name), e);
			}
		}

		TemporaryFile Download(Pop3Protocol pop3, int messageNumber)
		{
			try
			{
				Activity.ReportAction(mailbox.Id, String.Format("downloading message {0} of {1}", messageNumber + 1, total.Count));
				TemporaryFile file = new TemporaryFile();
				// The download is written through the file's stream and the file is then closed;
				// TransferMessage reopens it before parsing the header.
				pop3.SaveMessage(messageNumber, file.Stream);
				file.Close();

				return file;
			}
			catch (Exception e)
			{
				throw new ApplicationException(String.Format("Can not download message #{0} from {1}.", messageNumber + 1, mailbox.Name), e);
			}
		}

		void Delete(Pop3Protocol pop3, int messageNumber)
		{
			try
			{
				Activity.ReportAction(mailbox.Id, String.Format("deleting message {0} of {1}", messageNumber + 1, total.Count));
				pop3.DeleteMessage(messageNumber);
			}
			catch (Exception e)
			{
				throw new ApplicationException(String.Format("Can not delete message #{0} from {1}.", messageNumber + 1, mailbox.Name), e);
			}
		}

		void TransferMessage(Pop3Protocol pop3, int messageNumber)
		{
			string messageId = GetMessageId(pop3, messageNumber);
			MessageRecords records = new MessageRecords(mailbox.Id, messageId);

			// A message that is already completed is not downloaded again; further down it is only
			// deleted, and only when the mailbox does not keep messages.
			if (!records.IsCompleted)			
			{
				TemporaryFile file = Download(pop3, messageNumber);
				try
				{
					file.Open();

					Header header = new Header(messageId, file.Stream);

					// All deliveries share this one file stream, and each Delivery rewinds it
					// before sending.
					Delivery[] deliveries = mailbox.GetDeliveries(header, file.Stream, new EventHandler(protocol_ReportActivity));

					bool completed = true;
					StringBuilder deliveryReport = new StringBuilder();
					foreach (Delivery d in deliveries)
					{
						// Recipients are tracked one by one: with three deliveries where the
						// second fails, the first and third are marked as delivered, the message
						// stays incomplete and on the server, and the next session sends only to
						// the second.
						if (!records[d.Address])
						{
							d.Process();
							deliveryReport.Append(d + "\n");

							if (d.Failed) completed = false;
							else records[d.Address] = true;
						}
						else
						{
							deliveryReport.AppendFormat("{0}:\nAlready delivered. Skipping.\n", d.Address);
						}
					}

					// A message with no deliveries counts as completed.
					records.IsCompleted = completed;
					if (completed) Activity.ReportMessage(mailbox.Id, file.Stream.Length);

					if (completed && !mailbox.LeaveMessages)
					{
						Delete(pop3, messageNumber);				
					}

					Log.Report(
						LogSource, 
						String.Format("Report for message {0} of {1} from {2}.\n\nDelivery report:\nStatus: {3}\n{4}\nMessage details:\nId: {5} ({6})\nSize: {7}\nSubject: {8}\nFrom: {9}\nTo: {10}\nCc: {11}",
						messageNumber + 1, total.Count, mailbox.Name, completed ? "Completed" : "Not completed", deliveryReport,
						header.MessageId, messageId, file.Stream.Length, header.Subject, header.From, header.To, header.Cc),
						completed ? EventLogEntryType.SuccessAudit : EventLogEntryType.Warning);
				}
				finally
				{
					// The temporary file is removed even when delivery or deletion throws.
					file.CleanUp();
				}
				return;
			}
			
			if (!mailbox.LeaveMessages)
			{
				// message was delivered already
				Log.Report(LogSource, String.Format("Message identified as {0} was successfully processed in previous mail transfer sessions for {1}. Deleting message from mailbox.", 
					messageId, mailbox.Name), EventLogEntryType.Information);

				Delete(pop3, messageNumber);	
			}
		}
	}
}
