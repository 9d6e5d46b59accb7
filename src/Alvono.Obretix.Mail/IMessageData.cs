/*
 * What a mail server tells of one message it holds; Id is the message's unique identifier.
 */
namespace Alvono.Mail {
	public interface IMessageData {
		#region Properties

		string Id { get; }

		#endregion
	}
}
