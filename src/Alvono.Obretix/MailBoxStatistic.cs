/*
 * Pairs a message count with a total size in bytes for one mailbox.
 */
namespace Alvono.Obretix
{
	public struct MailBoxStatistic
	{
		public int Count;
		public long Size;

		public MailBoxStatistic(int count, long size)
		{
			Count = count;
			Size = size;
		}
	}
}
