namespace Garlavex
{
	/// <summary>
	/// Plain field holder with no checks; unset fields stay null, zero or false.
	/// </summary>
	sealed class Command
	{
		internal string Action;
		internal string CallID;
		internal string ID;

		internal string Password;
		internal string Username;
		internal string DisplayName;
		internal string EmailChallenge;
		internal string EmailCode;
		internal string EmailAddress;
		internal bool SigningUp;

		internal long MaintenanceAccount;
		internal MaintenanceCredential PreviousMaintenance;

		internal FilePacket File;
	}
}
