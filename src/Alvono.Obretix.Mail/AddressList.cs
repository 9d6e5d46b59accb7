/*
 * Parses a comma-separated address header into Address and AddressGroup items and flattens them
 * back to plain addresses. IAddress is the shared contract: Decode parses text into the object,
 * and GetRecipients returns the plain addresses it stands for.
 */
using System.Collections;

namespace Alvono.Obretix.Mail {

	public interface IAddress {
		#region Functions

		void Decode(string Input);

		string Encode();

		AddressList GetRecipients();
		#endregion
	}

	public class AddressList : ArrayList, IAddress {
		#region Members

		/// <summary>
		/// Raw text of the last decoded input, returned by ToString.
		/// </summary>
		private string value = string.Empty;
		#endregion
		#region Constructors

		public AddressList() {
		}

		public AddressList(string input) {
			#region Code
			((IAddress)this).Decode(input);
			#endregion

		}

		#endregion

		#region Functions

		/// <summary>
		/// Adds the flattened addresses of the list, not the list itself; each must be an Address
		/// or the foreach cast throws.
		/// </summary>
		public void Add(AddressList List) {
			foreach(Address address in ((IAddress)List).GetRecipients()) {
				Add(address);
			}
		}

		public Address First() {
			AddressList Recipients = ((IAddress)this).GetRecipients();
			if (Recipients.Count > 0) {
				return (Address)Recipients[0];
			}
			return null;
		}

		#endregion

		#region Functions:IAddress implementation

		void IAddress.Decode(string Input) {
			#region Code

			bool InsideQuote = false;
			bool GroupMode = false;
			bool BackSlashFound = false;
			bool CanSplit = true;
			char SplitChar;
			System.Text.StringBuilder Text = new System.Text.StringBuilder(Input.Trim());
			System.Text.StringBuilder Current = new System.Text.StringBuilder();

			value = Input;

			// Loop
			for(int CharPos = 0; CharPos < Text.Length; CharPos++) {
				SplitChar = Text[CharPos];

				// Decode 
				#region Decode

				// BackSlashFound: a backslash and the character after it are kept, for Address to
				// decode, and not split on
				CanSplit = true;
				if (SplitChar == '\\' || BackSlashFound) {
					CanSplit = false;
					Current.Append(SplitChar);
					if (! BackSlashFound) {
						BackSlashFound = true;
						continue;
					}
				}
				BackSlashFound = false;
				// Split 
				if (CanSplit) {
					switch(SplitChar) {
						case ':':
							if (! InsideQuote) {
								GroupMode = true;
							}
							Current.Append(SplitChar);
							break;
						case ',': 
							if (! InsideQuote) {
								if (GroupMode) {
									Current.Append(SplitChar);
								} 
								else {
									// nothing stands before the comma that follows a group's semicolon
									if (Current.Length > 0) {
										Add(new Address(Current.ToString()));
									}
									Current.Length = 0;
								}
							} 
							else {
								Current.Append(SplitChar);
							}
							break;
						case ';': 
							if (! InsideQuote) {
								if (GroupMode) {
									Add(new AddressGroup(Current.ToString()));
									GroupMode = false;
								} 
								else {
									Add(new Address(Current.ToString()));
								}
								Current.Length = 0;
							} 
							else {
								Current.Append(SplitChar);
							}
							break;
						case '"':
							InsideQuote = ! InsideQuote;
							break;
						default:
							Current.Append(SplitChar);
							break;
					}
				}

				#endregion
			}

			if (Current.Length > 0) {
				if (GroupMode) {
					Add(new AddressGroup(Current.ToString()));
				}
				else {
					Add(new Address(Current.ToString()));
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
		/// Builds a new list and leaves the source items unchanged.
		/// </summary>
		AddressList IAddress.GetRecipients() {
			#region Code

			AddressList Recipients = new AddressList();

			foreach (IAddress Item in this) { 
				foreach (IAddress Recipient in Item.GetRecipients()) {
					Recipients.Add(Recipient);
				}
			}

			return Recipients;

			#endregion
		}

		#endregion

		public override string ToString() {
			return value;
		}
	}
}
