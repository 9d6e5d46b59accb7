/*
 * The login of a mail account: POP3 sends Login and Password with USER and PASS, SMTP with AUTH.
 */
namespace Alvono.Security {
	public interface ICredentials {
		#region Properties

		string Login { get; }

		string Password { get; }

		string Domain { get; }

		#endregion
	}
}
