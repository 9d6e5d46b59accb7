/*
 * Models message content and header addresses. Content holds body lines with a MIME type and
 * transfer encoding, and the multipart variants hold nested parts under a generated boundary.
 * Header.Load feeds each address header value to an AddressList, which splits it into Address and
 * AddressGroup items. GetRecipients on any of these flattens groups into plain Address objects.
 * Message only formats dates for headers.
 */
using System;
using System.Collections;

namespace Alvono.Obretix.Mail {
	public enum EncodingType {
		QuotedPrintable,
		Base64
	}

	/// <summary>
	/// Each item is one body line added as a string; the multipart subclasses store nested parts in
	/// the same list.
	/// </summary>
	public class Content : ArrayList {
		public string Type;

		public EncodingType TransferEncoding;

		#region Constructor

		public Content() {
			Type = Mime.TextPlain;
			TransferEncoding = EncodingType.QuotedPrintable;
		}

		#endregion

		public void Add(string line) {
			base.Add(line);
		}
	}

	public class MultiplePartContent : Content {
		public string PartBoundary;

		#region Constructor

		public MultiplePartContent() {
			Type = Mime.MultipartMixed;
			// GUID format "N" is 32 hex digits without dashes, so every instance gets its own
			// boundary string.
			PartBoundary = string.Format("=_NextPart_{0}", Guid.NewGuid().ToString("N"));
		}

		#endregion

		#region Functions

		public void Add(Content part) {
			base.Add (part);
		}

		#endregion
	}

	public class AlternativePartContent : MultiplePartContent {
		#region Constructor

		public AlternativePartContent() {
			Type = Mime.MultipartAlternative;
		}

		#endregion
	}

	public class Address : IAddress {
		#region Members

		private string display;
		private string value;

		#endregion
		#region Constructors

		public Address(string display, string value) {
			this.display = display;
			this.value = value;
		}

		public Address(string input) {
			((IAddress)this).Decode(input);
		}

		#endregion

		#region Functions:IAddress implementation

		void IAddress.Decode(string input) {
			bool InsideQuote = false;
			bool BackSlashFound = false;
			bool CanSplit = true;
			char SplitChar;
			System.Text.StringBuilder Address = new System.Text.StringBuilder(input.Trim());
			System.Text.StringBuilder SDisplay = new System.Text.StringBuilder();
			System.Text.StringBuilder SValue = new System.Text.StringBuilder();
			System.Text.StringBuilder CurrentString;

			// Decode
			if (input.IndexOf('<') >= 0) {
				CurrentString = SDisplay;
			} 
			else {
				CurrentString = SValue;
			}

			// Loop
			for(int CharPos = 0; CharPos < Address.Length; CharPos++) {
				SplitChar = Address[CharPos];

				// Decode 
				#region Decode

				// BackSlashFound: the backslash is dropped, and the character after it is taken as it is
				CanSplit = true;
				if (SplitChar == '\\' || BackSlashFound) {
					CanSplit = false;
					if (BackSlashFound) {
						if (CurrentString != null) { 
							CurrentString.Append(SplitChar);
						}
					}
					else {
						BackSlashFound = true;
						continue;
					}
				}
				BackSlashFound = false;
				// Decode
				if (CanSplit) {
					switch(SplitChar) {
						case '"':
							InsideQuote = !InsideQuote;
							break;
						case '<':
							if (InsideQuote) {
								if (CurrentString != null) {
									CurrentString.Append(SplitChar);
								}
							} 
							else {
								CurrentString = SValue;
							}
							break;
						case '>':
							if (InsideQuote) {
								if (CurrentString != null) {
									CurrentString.Append(SplitChar);
								}
							} 
							else {
								CurrentString = null;
							}
							break;
						case '=':
						default:
							if (CurrentString != null) { 
								CurrentString.Append(SplitChar);
							}
							break;
					}
				}

				#endregion
			}

			display = SDisplay.ToString().Trim();
			value = SValue.ToString().Trim();
		}

		/// <summary>
		/// Produces "Display" &lt;value&gt;, or just &lt;value&gt; when the display name is empty.
		/// </summary>
		public string Encode() {
			System.Text.StringBuilder encoded = new System.Text.StringBuilder();

			if (display.Length > 0) {
				encoded.AppendFormat("\"{0}\" ", display);
			}
			encoded.AppendFormat("<{0}>", value);
			return encoded.ToString();
		}

		/// <summary>
		/// A single address is its own only recipient, which is what lets AddressList flatten lists
		/// and groups recursively.
		/// </summary>
		AddressList IAddress.GetRecipients() {
			AddressList Recipients = new AddressList();
			Recipients.Add(this);
			return Recipients;
		}

		#endregion

		#region Properties

		public string Display {
			get { return display; }
			set { display = value; }
		}

		public string Value {
			get { return value; }
			set { this.value = value; }
		}

		public string Domain {
			get {
				if (Value != null) {
					int pos = Value.IndexOf("@");
					if (pos > 0) {
						return Value.Substring(pos+1);
					}
					return "";
				}
				return "";
			}
		}
		#endregion
	}

	public class Message {
		#region Constants

		private const string DateFormat = "ddd, d MMM yyyy HH:mm:ss";

		private const string TimeZoneFormat = "zzz";

		private const string Culture = "en-US";
		#endregion

		#region Functions

		/// <summary>
		/// Day and month names always come from en-US regardless of the current culture, and the
		/// "zzz" offset has its colon removed, so +02:00 becomes +0200.
		/// </summary>
		public static string DateTimeToString(DateTime time) {
			System.Text.StringBuilder Result = new System.Text.StringBuilder(time.ToString(DateFormat, System.Globalization.CultureInfo.CreateSpecificCulture(Culture)));
			Result.Append(" ");
			Result.Append(time.ToString(TimeZoneFormat).Replace(":", ""));
			return Result.ToString();
		}
		#endregion

		#region Constructors

		public Message() {
		}

		#endregion
	}

	/// <summary>
	/// Keeps every raw header line that contained a colon, in arrival order, while known fields are
	/// also decoded into the typed properties.
	/// </summary>
	public class Header : ArrayList {
		#region Constants

		public const string MessageIdValue = "message-id";
		
		public const string FromValue = "from";
		
		public const string ToValue = "to";
		
		public const string CcValue = "cc";
		
		public const string BccValue = "bcc";
		
		public const string SubjectValue = "subject";
		
		public const string XRcptToValue = "x-rcpt-to";

		#endregion
		#region Members

		private string messageId = "";
		private string uniqueId = "";
		private AddressList from;
		private AddressList replyTo;
		private AddressList to;
		private AddressList cc;
		private AddressList bcc;
		private string subject = "";

		#endregion

		#region Constructors

		public Header(string uniqueId) {
			from = new AddressList();
			replyTo = new AddressList();
			to = new AddressList();
			cc = new AddressList();
			bcc = new AddressList();

			this.uniqueId = uniqueId;
		}

		public Header(string uniqueId, System.IO.Stream source) : this(uniqueId) {
			Load(source);
		}

		public Header() : this("") {
		}

		~Header() {
			from = null;
			replyTo = null;
			to = null;
			cc = null;
			bcc = null;
		}

		#endregion

		#region Functions

		/// <summary>
		/// Flattens To, Cc and Bcc in that order; the AddressList overload of Add expands groups,
		/// so the result holds only Address items.
		/// </summary>
		public AddressList GetRecipients() {
			AddressList Recipients = new AddressList();

			Recipients.Add(To);
			Recipients.Add(Cc);
			Recipients.Add(Bcc);

			return Recipients;
		}

		/// <summary>
		/// Splits only at the first colon, so values that contain colons stay whole, and compares
		/// names in lower case so "TO" matches. Decode on an AddressList appends, so repeated To or
		/// X-Rcpt-To lines accumulate. A line without a colon is neither decoded nor stored.
		/// </summary>
		public void Load(string Line) {
			string Name;
			string Value;

			// Split header
			string[] Parts = Line.Split(":".ToCharArray(), 2);
			if (Parts.Length > 1) {
				Name = Parts[0].Trim().ToLower();
				Value = Parts[1].Trim();

				// Decode
				switch (Name) {
					case MessageIdValue:
						MessageId = Value;
						break;
					case FromValue:
						((IAddress)From).Decode(Value);
						break;
					case ToValue:
					case XRcptToValue:
						((IAddress)To).Decode(Value);
						break;
					case CcValue:
						((IAddress)Cc).Decode(Value);
						break;
					case BccValue:
						((IAddress)Bcc).Decode(Value);
						break;
					case SubjectValue:
						Subject = Value;
						break;
					default:
						break;
				}

				// Append line
				this.Add(Line);
			}
		}

		/// <summary>
		/// Reads ASCII lines until a blank line or end of stream. A following line that starts with
		/// a tab or space is unfolded: its first character is dropped and it is joined with one
		/// space, so "Subject: a" followed by "\tb" loads as "Subject: a b".
		/// </summary>
		public void Load(System.IO.Stream SourceStream) {
			string Line;
			System.IO.StreamReader Source = new System.IO.StreamReader(SourceStream, System.Text.Encoding.ASCII);

			// Load
			do {
				Line = Source.ReadLine();
				if (Line != null) {
					if (Line != "") {
						int Follows = Source.Peek();
						while (Follows == 9 || Follows == 32) {
							Line = Line + " " + Source.ReadLine().Substring(1);
							Follows = Source.Peek();
						}
						Load(Line);
					}
				}
			} while ((Line != null) && (Line != ""));
		}

		#endregion

		#region Properties

		public string MessageId {
			get { return messageId; }
			set { messageId = value; }
		}

		public string UniqueId {
			get { return uniqueId; }
			set { uniqueId = value; }
		}

		public AddressList From {
			get { return from; }
		}

		public AddressList ReplyTo {
			get { return replyTo; }
		}

		public AddressList To {
			get { return to; }
		}

		public AddressList Cc {
			get { return cc; }
		}

		public AddressList Bcc {
			get { return bcc; }
		}

		public string Subject {
			get { return subject; }
			set { subject = value; }
		}

		#endregion

	}

	public class AddressGroup : ArrayList, IAddress {
		#region Members

		public string Name;

		#endregion
		#region Constructors

		public AddressGroup(string input) {
			#region Code
			((IAddress)this).Decode(input);
			#endregion
		}

		#endregion

		#region Functions:IAddress implementation

		void IAddress.Decode(string Input) {
			#region Code

			System.Text.StringBuilder Address = new System.Text.StringBuilder(Input.Trim());
			int CurrentPos = 0;
			System.Text.StringBuilder Name = new System.Text.StringBuilder();

			// Decode name
			while (CurrentPos < Address.Length) {
				if (Address[CurrentPos] != ':') {
					Name.Append(Address[CurrentPos]);
					CurrentPos++;
				} 
				else {
					CurrentPos++;
					break;
				}
			}

			this.Name = Name.ToString();

			// Decode remaining addresses
			if (CurrentPos < Address.Length) {
				string Adds = Address.ToString().Substring(CurrentPos);
				AddressList Addresses = new AddressList(Adds);
				foreach (object a in Addresses) {
					Add(a);
				}
			}

			#endregion
		}

		string IAddress.Encode() {
			#region Code
			return "";
			#endregion
		}

		/// <summary>
		/// Items are flattened through the AddressList overload of Add, so nested groups expand
		/// recursively; every item must implement IAddress or the foreach cast throws.
		/// </summary>
		AddressList IAddress.GetRecipients() {
			#region Code

			AddressList Recipients = new AddressList();

			foreach (IAddress Item in this) { 
				Recipients.Add(Item.GetRecipients());
			}

			return Recipients;

			#endregion
		}

		#endregion
	}
}
