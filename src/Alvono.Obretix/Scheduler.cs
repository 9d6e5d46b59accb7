using System;
using System.Threading;
using System.ServiceProcess;
using System.Collections;
using System.IO;
using System.Text;
using System.Diagnostics;
using Alvono.Mail.Smtp;
using Alvono.Mail.Pop3;
using Alvono.Security;
using Alvono.Net;
using Alvono.Obretix.Mail;
using Alvono.Licensing.VMI;
using Alvono.Obretix.Utility;

namespace Alvono.Obretix
{
    /// <summary>
    /// Worker thread handler of the SchedulerThread. This class is used in order to join the
    /// listener operation with the thread properties.
    /// </summary>
    public class SchedulerWorkerThreadHandler
    {
        /// <summary>
        /// Table containing active threads for each mailbox.
        /// </summary>
        private Hashtable mailboxThreads;

        /// <summary>
        /// Table containing active threads for each mailbox.
        /// </summary>
        protected Hashtable MailboxThreads
        {
            get
            {
                return (mailboxThreads);
            }
        }

        /// <summary>
        /// Constructs an instance of <see cref="SchedulerWorkerThreadHandler"/> with the specified
        /// mailboxes.
        /// </summary>
        public SchedulerWorkerThreadHandler(Hashtable mailboxThreads)
        {
            this.mailboxThreads = mailboxThreads;
        }

        /// <summary>
        /// Scheduler worker thread handler. Every Setup.SchedulerInterval milliseconds, the threads are executed
        /// in the MailboxThread list.
        /// </summary>
        public void HandleThread()
        {
            // Starting at today means the first licence check happens only after the first
            // midnight is crossed, not at service start.
            DateTime lastRunning = DateTime.Today;

            // Abort raises ThreadAbortException inside the loop, so this flag test is only a
            // second exit path; the loop otherwise runs until the licence check fails.
            while ((Thread.CurrentThread.ThreadState & System.Threading.ThreadState.Aborted) == 0)
            {
                //to save resources and check for unlicensed operation only once a day testing is done
                if (lastRunning != DateTime.Today)
                {
                    ProductLicense license = new ProductLicense(new HostName());

                    if (!license.IsValid)
                    {
                        Service.ReportUnlicensed();

                        // Returning ends the scheduler loop for good. Session threads already
                        // started are not stopped here and finish their current session.
                        return;
                    }

                    // The check runs once per calendar day. A failing check ends the loop before
                    // this update is reached.
                    lastRunning = DateTime.Today;
                }
                    
                // A mailbox whose session is still running is skipped this round and is picked up
                // again after the next interval.
                foreach (SessionThread thread in MailboxThreads.Values)
                {
                    if (!thread.IsRunning)
                        thread.Start();
                }

                // The interval is in milliseconds and is read on every pass, so a changed setting
                // takes effect on the next sleep.
                Thread.Sleep(Setup.Current.SchedulerInterval);
            }
        }
    }

    /// <summary>
    /// Scheduler thread starting and ending mail transfer session threads for each defined mailbox, scheduling
    /// and executing mail transfer sessions.
    /// </summary>
    public class SchedulerThread : Hashtable
    {
        /// <summary>
        /// Instance of operation handling delegate.
        /// </summary>
        private SchedulerWorkerThreadHandler Handler;

        /// <summary>
        /// Instance of working thread.
        /// </summary>
        private Thread WorkingThread;

        /// <summary>
        /// Constructs an instance of <see cref="SchedulerThread"/>.
        /// </summary>
        public SchedulerThread()
        {
            Localization local = new Localization("ObretixSvc");

            Log.Verbose = Setup.Current.VerboseLog;
            // These logging and reporting switches are static, so they apply to every session
            // thread created below.
            Activity.Disabled = Setup.Current.DisableReporting;

            foreach (MailBox mailbox in Setup.Current.MailBoxes.Values)
                this.Add(mailbox.Id, new SessionThread(mailbox));

            // The handler gets this table itself, so it sees the same SessionThread instances
            // added above.
            Handler = new SchedulerWorkerThreadHandler(this);
            WorkingThread = new Thread(new ThreadStart(Handler.HandleThread));
            WorkingThread.Name = local["SchedulerThreadName"];
        }

        /// <summary>
        /// Starts the scheduler thread.
        /// </summary>
        public void Start()
        {
            WorkingThread.Start();
        }

        /// <summary>
        /// Pauses the scheduler thread.
        /// </summary>
        public void Pause()
        {
            WorkingThread.Suspend();
        }

        /// <summary>
        /// Continues running the scheduler thread.
        /// </summary>
        public void Continue()
        {
            WorkingThread.Resume();
        }

        /// <summary>
        /// Stops the scheduler thread.
        /// </summary>
        public void Stop()
        {
            // Only the scheduler loop is aborted. Session workers are background threads and end
            // with the process.
            WorkingThread.Abort();
        }
    }

    /// <summary>
    /// Mail transfer session thread handling POP3 transfer to a SMTP server.
    /// </summary>
    public class SessionThread
    {
        /// <summary>
        /// Mailbox currently processed.
        /// </summary>
        private MailBox mailBox;

        /// <summary>
        /// Total currently downloaded in the processed session.
        /// </summary>
        private MailBoxStatistic total;

        /// <summary>
        /// The worker thread.
        /// </summary>
        private Thread worker;

        /// <summary>
        /// Thread running flag.
        /// </summary>
        private bool isRunning;

        /// <summary>
        /// Processes the thread.
        /// </summary>
        protected void Run()
        {
            isRunning = true;
            Log.Report("ObretixSvc", String.Format("Started mail transfer session for {0}.", mailBox.Name), EventLogEntryType.Information);

            Pop3Protocol pop3 = null;
            try
            {
                //instantiate POP3 protocol handler
                pop3 = new Pop3Protocol(mailBox);
                
                //connect to POP3 server
                Login(pop3);

                //get statistics of the processed mailbox
                total = GetStatistic(pop3);

                //trace retrieved statistics
                Log.Report("ObretixSvc", String.Format("Connected successfully to {0}. {1} message{2} ({3} B) awaiting.",
                    mailBox.Name, total.Count, total.Count == 1 ? String.Empty : "s", total.Size), EventLogEntryType.Information);

                //transfer all retrieved messages
                for (int messageNumber = 0; messageNumber < total.Count; messageNumber++)
                {
                    Transfer(pop3, messageNumber);
                }

                //get new statistic in order to clear unsuccessful records if mail retrieval is done
                MailBoxStatistic lastStatistic = GetStatistic(pop3);

                // Duplicate records are kept while any message remains on the server. This stops
                // recipients that were already served from getting a copy again when a partly
                // failed message is retried. They are dropped only once the mailbox is empty.
                if (lastStatistic.Count == 0)
                    MessageRecords.Clear(mailBox.Id);

                //disconnect from POP3 server
                Logout(pop3);

                //report successful transfer
                Activity.ReportSuccess(mailBox.Id);
                Log.Report("ObretixSvc", String.Format("Finished mail transfer session for {0}.", mailBox.Name), EventLogEntryType.Information);
            }
            catch (Exception exception)
            {
                Exception e = exception;

                //form a trace string
                StringBuilder trace = new StringBuilder();

                // ApplicationException is the wrapper thrown by the helpers below and already
                // carries a readable message, so a stack trace is added only for unexpected
                // exception types.
                if (e is ApplicationException)
                    trace.Append(e.Message);
                else
                    trace.AppendFormat("{0}\nException stack:\n{1}", e.Message, e.StackTrace);

                // Each inner message in the chain is appended. For example, a wrapped socket error
                // gives "Can not connect to X. <socket message>".
                while (e != null)
                {
                    if (e.InnerException != null)
                    {
                        trace.AppendFormat(" {0}", e.InnerException.Message);
                    }

                    e = e.InnerException;
                }

                // the failed session's connection is closed without QUIT, which could fail in turn
                if (pop3 != null)
                    ((System.Net.Sockets.TcpClient)pop3).Close();

                //report failed transfer
                Activity.ReportFailure(mailBox.Id, exception);
                Log.Report("ObretixSvc", trace.ToString(), EventLogEntryType.Error);
            }
            finally
            {
                //report idle status
                Activity.ReportIdle(mailBox.Id);
            }

            // The catch block swallows every exception, so the flag is also cleared after a failed
            // session and the scheduler can start the mailbox again.
            isRunning = false;
        }

        /// <summary>
        /// Connects to the POP3 server.
        /// </summary>
        /// <param name="pop3"></param>
        private void Login(Pop3Protocol pop3)
        {
            try
            {
                Activity.ReportAction(mailBox.Id, "logging in");
                pop3.Open();
            }
            catch (Exception e)
            {
                // Each helper wraps its failure in an ApplicationException that names the step and
                // the mailbox. The original error is kept as the inner exception for the trace in
                // Run.
                throw new ApplicationException(String.Format("Can not connect to {0}.", mailBox.Name), e);
            }
        }

        /// <summary>
        /// Disconnects from the POP3 server.
        /// </summary>
        /// <param name="pop3"></param>
        private void Logout(Pop3Protocol pop3)
        {
            try
            {
                Activity.ReportAction(mailBox.Id, "logging out");
                pop3.Close();
                Activity.ReportIdle(mailBox.Id);
            }
            catch (Exception e)
            {
                throw new ApplicationException(String.Format("Can not disconnect from {0}.", mailBox.Name), e);
            }
        }

        /// <summary>
        /// Retrieves mailbox statistics from the POP3 server.
        /// </summary>
        private MailBoxStatistic GetStatistic(Pop3Protocol pop3)
        {
            try
            {
                Activity.ReportAction(mailBox.Id, "retrieving statistics");
                MailBoxStatistic statistic = new MailBoxStatistic(pop3.Count, pop3.Size);
                Activity.ReportIdle(mailBox.Id);

                return (statistic);
            }
            catch (Exception e)
            {
                throw new ApplicationException(String.Format("Can not retrieve mailbox statistics from {0}.", mailBox.Name), e);
            }
        }

        /// <summary>
        /// Retrieves a unique identifier of a message from the POP3 server.
        /// </summary>
        private string GetMessageId(Pop3Protocol pop3, int messageNumber)
        {
            try
            {
                Activity.ReportAction(mailBox.Id, String.Format("querying message {0} of {1}", messageNumber, total.Count));

                //retrieve unique message identifier
                Alvono.Mail.IMessageData data = pop3.GetMessageData(messageNumber);
                string id = data.Id;
                Activity.ReportIdle(mailBox.Id);

                return (id);
            }
            catch (Exception e)
            {
                throw new ApplicationException(String.Format("Can not get unique identifier of message #{0} from {1}.", messageNumber, mailBox.Name), e);
            }
        }

        /// <summary>
        /// Downloads a message from the POP3 server.
        /// </summary>
        private TemporaryFile Download(Pop3Protocol pop3, int messageNumber)
        {
            try
            {
                Activity.ReportAction(mailBox.Id, String.Format("downloading message {0} of {1}", messageNumber, total.Count));

                TemporaryFile file = new TemporaryFile();

                pop3.SaveMessage(messageNumber, file.Stream);
                // The file is closed and then reopened so that the written data is flushed and the
                // stream is read from its start when the header and deliveries parse it.
                file.Close();
                file.Open();

                Activity.ReportIdle(mailBox.Id);

                return (file);
            }
            catch (Exception e)
            {
                throw new ApplicationException(String.Format("Can not download message #{0} from {1}.", messageNumber, mailBox.Name), e);
            }
        }

        /// <summary>
        /// Deletes a message from the POP3 server.
        /// </summary>
        private void Delete(Pop3Protocol pop3, int messageNumber)
        {
            try
            {
                Activity.ReportAction(mailBox.Id, String.Format("deleting message {0} of {1}", messageNumber, total.Count));
                pop3.DeleteMessage(messageNumber);
                Activity.ReportIdle(mailBox.Id);
            }
            catch (Exception e)
            {
                throw new ApplicationException(String.Format("Can not delete message #{0} from {1}.", messageNumber, mailBox.Name), e);
            }
        }

        /// <summary>
        /// Downloads, delivers and deletes a message from the POP3 server.
        /// </summary>
        /// <param name="pop3"></param>
        /// <param name="messageNumber"></param>
        private void Transfer(Pop3Protocol pop3, int messageNumber)
        {
            //retrieve unique identifier
            string id = GetMessageId(pop3, messageNumber);

            //retrieve duplicity records
            MessageRecords uidl = new MessageRecords(mailBox.Id, id);

            //process if not completed
            if (!uidl.IsCompleted)
            {
                //download message
                TemporaryFile file = Download(pop3, messageNumber);
                try
                {
                    //instantiate message
                    Header message = new Header(id, file.Stream);
                    // The header and the deliveries read the same stream.
                    Delivery[] deliveries = mailBox.GetDeliveries(message, file.Stream);
                    bool completed = true;

                    //form a delivery report
                    StringBuilder deliveryReport = new StringBuilder();

                    // The uidl indexer tells whether an address was already served in an earlier
                    // session. Such recipients are only noted in the report.
                    foreach (Delivery delivery in deliveries)
                    {
                        //check if it was not already delivered to that recpient
                        if (!uidl[delivery.Address])
                        {
                            //process delivery
                            delivery.Process();
                            // The POP3 connection is kept alive after each delivery so a slow SMTP
                            // delivery does not let the server drop the idle session.
                            pop3.KeepAlive();

                            //append delivery report line
                            deliveryReport.Append(delivery.ToString() + "\n");

                            //disable Mark as completed flag
                            if (delivery.Failed)
                            {
                                // A single failed recipient leaves the message on the server.
                                // Recipients that succeeded are still recorded, so the next session
                                // retries only the failed ones.
                                completed = false;
                            }
                            else
                            {
                                //mark record as delivered
                                uidl[delivery.Address] = true;
                            }
                        }
                        else
                        {
                            deliveryReport.AppendFormat("{0}:\nAlready delivered. Skipping.\n", delivery.Address);
                        }
                    }

                    //save updated records
                    uidl.IsCompleted = completed;

                    // A message is deleted only when every recipient succeeded in this session or in
                    // an earlier one.
                    if (completed)
                        Delete(pop3, messageNumber);

                    //trace message details
                    Log.Report("ObretixSvc", String.Format(
                        "Report for message {0} of {1} from {2}.\n\n" +
                        "Delivery report:\nStatus: {3}\n{4}\nMessage details:\nId: {5} ({6})\nSize: {7}\nSubject: {8}\nFrom: {9}\nTo: {10}\nCc: {11}",
                        messageNumber + 1, total.Count, mailBox.Name, (completed ? "Completed" : "Not completed"), deliveryReport, message.MessageId, id, file.Stream.Length, message.Subject, message.From,
                        message.To, message.Cc),
                        completed ? EventLogEntryType.Information : EventLogEntryType.Warning);
                }
                finally
                {
                    // cleaned up also when an exception ends the processing of the message
                    file.CleanUp();
                }

                return;
            }

            //trace a message about skipping this message processing
            Log.Report("ObretixSvc", String.Format("Message identified as {0} was successfully processed in previous mail transfer sessions for {1}. Deleting message from mailbox.", id, mailBox.Name), EventLogEntryType.Information);
            // This message was marked completed in an earlier session but is still on the server,
            // so it is only deleted here and not delivered again.
            Delete(pop3, messageNumber);
        }

        /// <summary>
        /// Constructs an instance of <see cref="SessionThread"/>
        /// </summary>
        public SessionThread(MailBox mailBox)
        {
            this.mailBox = mailBox;
            this.isRunning = false;
        }

        /// <summary>
        /// Starts session thread.
        /// </summary>
        public void Start()
        {
            // isRunning is set inside Run. A session that is still running is therefore not
            // started a second time.
            if (!isRunning)
            {
                // When concurrent connections are disabled, Run executes on the calling scheduler
                // thread. Mailboxes are then processed one after another, and the scheduler loop
                // blocks until each session ends.
                if (!Setup.Current.DisableConcurrentConnections)
                {
                    worker = new Thread(new ThreadStart(Run));
                    worker.Name = String.Format("Mail Transfer Session for {0}", mailBox.Name);
                    // As a background thread, the worker does not keep the process alive when the
                    // service stops.
                    worker.IsBackground = true;
                    worker.Start();
                }
                else
                    Run();
            }
        }

        /// <summary>
        /// Gets set one of mail transfer session running flag.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return (isRunning);
            }
        }
    }
}
