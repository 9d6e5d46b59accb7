/*
 * Sends one stored message to one destination account over SMTP and records whether that send
 * worked. Process rewinds the message stream, opens the SMTP connection, and sends the message
 * with a Received trace line built by RouteInfo and the envelope sender from SmtpFrom. Any
 * exception is caught, so the caller reads Failed and StatusMessage afterwards instead of handling
 * errors.
 */
using System;
using System.Text;
using System.Net;
using System.Diagnostics;
using System.IO;
using Alvono.Obretix.Mail;

using Alvono.Mail.Smtp;

namespace Alvono.Obretix
{
	public class Delivery
	{
		bool failed;
		public bool Failed
		{
			get { return failed; }
		}

		string statusMessage = String.Empty;
		public string StatusMessage
		{
			get { return statusMessage; }
		}

		public string Address
		{
			get { return destination.Address; }
		}

		MailBox mailBox;
		MailAccount destination;
		Header header;
		Stream data;
		EventHandler reportActivity;

		public Delivery(MailBox mailBox, MailAccount destination, Header header, Stream data, EventHandler reportActivity)
		{
			this.mailBox = mailBox;
			this.destination = destination;
			this.header = header;
			this.data = data;
			this.reportActivity = reportActivity;
		}

		public void Process()
		{
			try
			{
				Activity.ReportAction(mailBox.Id, String.Format("sending message to {0}", destination));

				// The stream may already have been read, for example while parsing the header or
				// by an earlier delivery of the same message, so it is rewound before each send.
				data.Seek(0, SeekOrigin.Begin);
				SmtpProtocol protocol = new SmtpProtocol(destination, TimeSpan.Zero);
				protocol.ReportActivity += reportActivity;

				protocol.Open();
				this.statusMessage = protocol.Send(this.SmtpFrom, destination.Address, RouteInfo, data);
				protocol.Close();

				this.failed = false;
			}
			catch (Exception e)
			{
				// The trace output joins the message of every exception in the inner chain with
				// the outer stack trace, while StatusMessage keeps only the outer message.
				StringBuilder sb = new StringBuilder();
				Exception f = e;
				while (f != null)
				{
					sb.Append(f.Message);
					sb.Append(" ");
					f = f.InnerException;
				}
				sb.Append(e.StackTrace);

				Trace.Write(sb.ToString());
				this.statusMessage = e.Message;
				this.failed = true;
			}			
		}

		public override string ToString()
		{
			return String.Format("{0}:\n{1} delivered. {2}.", Address, Failed ? "Not" : "Successfully", StatusMessage);
		}

		string[] RouteInfo
		{
			get
			{
				IPHostEntry hostEntry = GetHostEntry(mailBox.Host);

				return new string[] { String.Format("Received: from {0} ([{1}]) by {2} (mbox {3}) with {4} for {5}; {6}", 
					hostEntry.HostName,
					hostEntry.AddressList[0].ToString(),
					Dns.GetHostName(),
					mailBox.Login,
					Service.VersionCode,
					destination.Address,
					Mail.Message.DateTimeToString(DateTime.Now))
				};
			}
		}

		string SmtpFrom
		{
			get
			{
				Address firstFrom = header.From.First();
				// With no From address, the SMTP null reverse path is used as the envelope sender.
				if (firstFrom != null) return firstFrom.Value;
				return "<>";
			}
		}

		IPHostEntry GetHostEntry(string hostName)
		{
			try
			{
				return Dns.GetHostEntry(hostName);
			}
			catch (System.Net.Sockets.SocketException)
			{
				// When the DNS lookup fails, the host string is treated as an IP literal, and
				// IPAddress.Parse throws if it is not one.
				IPHostEntry hostEntry = new IPHostEntry();
				hostEntry.HostName = hostName;
				hostEntry.AddressList = new IPAddress[] { IPAddress.Parse(hostName) };
				return hostEntry;
			}
		}
	}
}
