/*
 * Declares setup operations as one interface: managing transport agents by ID, creating and
 * deleting a mailbox, checking an account's privilege, running a command and changing
 * impersonation and mailbox permissions. Most members report their outcome only as a bool.
 */
using System;

namespace AlmeZo.SMEX.Utilities
{
	/// <summary>
	/// A fixed Guid keeps this interface's identifier stable for COM interop.
	/// </summary>
	[System.Runtime.InteropServices.Guid("9f9f6b3f-de54-3f58-bc68-c33071437aad")]
	public interface ISetupAction
	{
		bool InstallTransportAgent( string strAgentID, string strAgentFactory , string strAssemblyPath ); 
		bool UninstallTransportAgent(string strAgentID); 
		bool EnableTransportAgent(string strAgentID); 
		bool DisableTransportAgent(string strAgentID); 
		bool SetTransportAgentPriority(string strAgentID, int iPriority);
		
		bool CreateEUQMailbox(string strReportMailboxName, string strExchangeDomain, string strOrganizationalUnit);	
		bool DeleteEUQMailbox(string strReportMailboxName);
		bool IsAccountHasExchangeAdminPrivilege(string strAccount);

		bool CreateEUQMailboxEx(string strReportMailboxName, string strExchangeDomain, string strOrganizationalUnit, string sServerName);
		/// <summary>
		/// The database name comes back through the out parameter, separate from the bool result.
		/// </summary>
		bool GetFirstMailboxDatabaseEx(string strServerName, out string strFirstMailboxDatabaseName);

		string GetClusterType( string command, string name );
		bool ExecutePSCommand(string command);
		bool AddImpersonatePrivilegeForExchangeServerGroup();
		bool RemoveImpersonatePrivilegeForExchangeServerGroup();
		bool AddPermissionToEUQMailbox(string strEUQMailboxName, string strUserName);

		string GetNonRPCEncryptionRequiredClientAccessServer();
	}

}
