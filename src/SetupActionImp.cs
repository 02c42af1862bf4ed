/*
 * Performs Exchange setup steps (transport agent install, enable, disable and priority, report
 * mailbox creation and removal, impersonation role assignment, RPC encryption changes) by building
 * PowerShell command lines and running them through the static CmdletWrapper.Invoke. The
 * constructor creates and initialises a CmdletWrapper and records the result in
 * bInitWrapperSuccess. The action methods check that flag first and return false without running
 * anything when it is false, while the query helpers such as IsADUserExist,
 * GetFirstMailboxDatabaseEx, GetClusterType and GetNonRPCEncryptionRequiredClientAccessServer
 * invoke directly. String parameters placed inside double-quoted arguments go through
 * PSArgument.Escape. The mailbox creation paths combine these helpers: they pick a database, then
 * either enable an existing user or create a new one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Runtime.InteropServices;

namespace AlmeZo.SMEX.Utilities
{
    /// <summary>
    /// SetupAction implementation.
    /// In this implementation, we use the cmdlet to perform operations, so there should be a constructor to initialize the cmdlet wrapper,
    /// and a finaliser to uninitialize the cmdlet wrapper.
    /// Whether the initiation of the cmdlet wrapper succeed or not, we will set a flag. 
    /// Every methods will first check the flag, only true value goes ahead.
    /// </summary>
    [Guid("e8bcaf39-7e4f-3534-904f-286fd269e53f")]
    public class SetupActionImp : ISetupAction
    {
        #region Constructors

        public SetupActionImp()
        {
            utilDebug.LogFuncCallIn("SetupActionImp::SetupActionImp()", "SetupAction.cs");

            // The flag is cleared before anything else, so if the CmdletWrapper constructor or
            // Init throws, the object stays marked unusable and every guarded method, plus the
            // finaliser, skips its work.
            bInitWrapperSuccess = false;

            try
            {
                wrapper = new CmdletWrapper();
                // The flag becomes true only through Init's return value; an exception here leaves
                // it false and goes to the catch below.
                bInitWrapperSuccess = wrapper.Init();

                if (bInitWrapperSuccess)
                {
                    utilDebug.LogMsg("Init cmdlet wrapper ok; set $ConfirmPreference to None", "SetupAction.cs");

                    // Setting $ConfirmPreference to None turns off PowerShell's automatic
                    // confirmation prompts, so later cmdlets such as Remove-Mailbox run without
                    // waiting for an answer; it is sent through the same static Invoke that all
                    // later commands use.
                    CmdletWrapper.Invoke("$ConfirmPreference = \"None\"");
                }
                else
                {
                    utilDebug.LogOpFail("Init cmdlet wrapper fail", "SetupAction.cs");
                }
            }
            catch (System.Exception ex)
            {
                utilDebug.LogException(ex, "SetupAction.cs");
            }

            utilDebug.LogFuncCallOut("SetupActionImp::SetupActionImp()", "SetupAction.cs");
        }

        /// <summary>
        /// Runs on the garbage collector's finaliser thread at an unspecified time, and calls
        /// Uninit only when Init succeeded; a wrapper that was created but failed Init is not
        /// uninitialised.
        /// </summary>
        ~SetupActionImp()
        {
            if (bInitWrapperSuccess)
            {
                wrapper.Uninit();
            }
        }

        #endregion


        #region ISetupAction Members

        /// <summary>
        /// True means Invoke returned without throwing; the cmdlet output is not inspected, so the
        /// agent's presence is not verified here.
        /// </summary>
        public bool InstallTransportAgent(string strAgentID, string strAgentFactory, string strAssemblyPath)
        {
            bool bGood = false;

            utilDebug.LogFuncCallIn("SetupActionImp::InstallTransportAgent", "SetupAction.cs");

            if (bInitWrapperSuccess)
            {
                try
                {
                    // Each value is escaped before quoting, so an agent ID such as My$Agent is
                    // sent as "My`$Agent" and PowerShell keeps the dollar sign literal instead of
                    // expanding a variable.
                    string strCmdLine = "Install-TransportAgent -Name \"" + PSArgument.Escape(strAgentID) + "\"" +
                        " -TransportAgentFactory \"" + PSArgument.Escape(strAgentFactory) + "\"" +
                        " -AssemblyPath \"" + PSArgument.Escape(strAssemblyPath) + "\"";

                    utilDebug.LogMsg("Executing command: " + strCmdLine, "SetupAction.cs");

                    CmdletWrapper.Invoke(strCmdLine);

                    bGood = true;
                }
                catch (System.Exception ex)
                {
                    utilDebug.LogException(ex, "SetupAction.cs");
                }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::InstallTransportAgent", "SetupAction.cs");

            return bGood;
        }

        /// <summary>
        /// Same guard, escape, invoke and catch pattern as InstallTransportAgent, identifying the
        /// agent by the same ID it was installed with.
        /// </summary>
        public bool UninstallTransportAgent(string strAgentID)
        {
            utilDebug.LogFuncCallIn("SetupActionImp::UninstallTransportAgent", "SetupAction.cs");
            bool bGood = false;

            if (bInitWrapperSuccess)
            {
                try
                {
                    string strCmdLine = "Uninstall-TransportAgent -Identity \"" + PSArgument.Escape(strAgentID) + "\"";

                    utilDebug.LogMsg("Executing command: " + strCmdLine, "SetupAction.cs");

                    CmdletWrapper.Invoke(strCmdLine);

                    bGood = true;
                }
                catch (System.Exception ex)
                {
                    utilDebug.LogException(ex, "SetupAction.cs");
                }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::UninstallTransportAgent", "SetupAction.cs");
           
            return bGood;
        }

        /// <summary>
        /// Mirrors DisableTransportAgent; only the cmdlet name differs.
        /// </summary>
        public bool EnableTransportAgent(string strAgentID)
        {
            utilDebug.LogFuncCallIn("SetupActionImp::EnableTransportAgent", "SetupAction.cs");
            bool bGood = false;

            if (bInitWrapperSuccess)
            {
                try
                {
                    string strCmdLine = "Enable-TransportAgent -Identity \"" + PSArgument.Escape(strAgentID) + "\"";

                    utilDebug.LogMsg("Executing command: " + strCmdLine, "SetupAction.cs");

                    CmdletWrapper.Invoke(strCmdLine);

                    bGood = true;
                }
                catch (System.Exception ex)
                {
                    utilDebug.LogException(ex, "SetupAction.cs");
                }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::EnableTransportAgent", "SetupAction.cs");
           
            return bGood;
        }

        public bool DisableTransportAgent(string strAgentID)
        {
            utilDebug.LogFuncCallIn("SetupActionImp::DisableTransportAgent", "SetupAction.cs");
            bool bGood = false;

            if (bInitWrapperSuccess)
            {
                try
                {
                    string strCmdLine = "Disable-TransportAgent -Identity \"" + PSArgument.Escape(strAgentID) + "\"";


                    utilDebug.LogMsg("Executing command: " + strCmdLine, "SetupAction.cs");

                    CmdletWrapper.Invoke(strCmdLine);

                    bGood = true;
                }
                catch (System.Exception ex)
                {
                    utilDebug.LogException(ex, "SetupAction.cs");
                }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::DisableTransportAgent", "SetupAction.cs");

            return bGood;
        }

        /// <summary>
        /// The priority is passed as a bare number, not inside quotes, so it needs no escaping; for
        /// example ID A and priority 3 give Set-TransportAgent -Identity "A" -Priority 3.
        /// </summary>
        public bool SetTransportAgentPriority(string strAgentID, int iPriority)
        {
            utilDebug.LogFuncCallIn("SetupActionImp::SetTransportAgentPriority", "SetupAction.cs");
            bool bGood = false;

            if (bInitWrapperSuccess)
            {
                try
                {
                    string strPriority = iPriority.ToString();
                    
                    string strCmdLine = "Set-TransportAgent -Identity \"" + PSArgument.Escape(strAgentID) + "\"" + " -Priority " + strPriority;

                    utilDebug.LogMsg("Executing command: " + strCmdLine, "SetupAction.cs");

                    CmdletWrapper.Invoke(strCmdLine);

                    bGood = true;
                }
                catch (System.Exception ex)
                {
                    utilDebug.LogException(ex, "SetupAction.cs");
                }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::SetTransportAgentPriority", "SetupAction.cs");

            return bGood;
        }

        /// <summary>
        /// Picks the first mailbox database of the local machine, enables a mailbox for an existing
        /// user or creates a new room mailbox, then runs Test-MapiConnectivity; true means all
        /// three commands ran without throwing.
        /// </summary>
        public bool CreateEUQMailbox(string strReportMailboxName, string strExchangeDomain, string strOrganizationalUnit)
        {
            utilDebug.LogFuncCallIn("SetupActionImp::CreateEUQMailbox", "SetupAction.cs");
            bool bGood = false;

            if (bInitWrapperSuccess)
            {
                try
                {
                    string strFirstMailboxDatabaseName = null;
                    // Without a database name neither Enable-Mailbox nor New-Mailbox can be built,
                    // so the method logs and returns false.
                    if (GetFirstMailboxDatabase(out strFirstMailboxDatabaseName))
                    {
                        string strCmdLine = null;

                        // IsADUserExist has no try block of its own; any exception it raises is
                        // caught by this method's catch and yields false.
                        if (IsADUserExist(strReportMailboxName))
                        {
                            strCmdLine = "Enable-Mailbox -Identity \"" + PSArgument.Escape(strReportMailboxName) + "\""
                                + " -Database \"" + PSArgument.Escape(strFirstMailboxDatabaseName) + "\"";

                            utilDebug.LogMsg("Executing command: " + strCmdLine, "SetupAction.cs");

                            CmdletWrapper.Invoke(strCmdLine);
                        }
                        else
                        {
                            // The user principal name is built from two separately escaped parts
                            // joined by @ inside one quoted argument, and the same mailbox name
                            // also serves as the AD object name.
                            strCmdLine = "New-Mailbox -Database \"" + PSArgument.Escape(strFirstMailboxDatabaseName) + "\"" +
                                " -UserPrincipalName \"" + PSArgument.Escape(strReportMailboxName) + "@" + PSArgument.Escape(strExchangeDomain) + "\"" +    //Use Report mailbox name to work as the erpt user
                                " -Name \"" + PSArgument.Escape(strReportMailboxName) + "\"" +                                          //Use Report mailbox name as the AD user name
                                " -OrganizationalUnit \"" + PSArgument.Escape(strOrganizationalUnit) + "\"" +                      //OU
                                " -Room";                                                                       //Must create a resource mailbox, else the EUQ or EUR will get mail recipient type

                            utilDebug.LogMsg("Executing command: " + strCmdLine, "SetupAction.cs");

                            CmdletWrapper.Invoke(strCmdLine);
                        }

                        // The connectivity test's output is ignored; only an exception from Invoke
                        // turns the result into false.
                        strCmdLine = "Test-MapiConnectivity -Identity \"" + PSArgument.Escape(strReportMailboxName) + "\"";

                        utilDebug.LogMsg("Executing command: " + strCmdLine, "SetupAction.cs");

                        CmdletWrapper.Invoke(strCmdLine);

                        bGood = true;
                    }
                    else
                    {
                        utilDebug.LogOpFail("Failed to retrieve mailbox database", "SetupAction.cs");
                    }
                }
                catch (System.Exception ex)
                {
                    utilDebug.LogException(ex, "SetupAction.cs");
                }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::CreateEUQMailbox", "SetupAction.cs");

            return bGood;
        }

        /// <summary>
        /// Uses -Permanent $true, and the constructor has already disabled confirmation prompts, so
        /// the mailbox is removed without any prompt.
        /// </summary>
        public bool DeleteEUQMailbox(string strReportMailboxName)
        {
            utilDebug.LogFuncCallIn("SetupActionImp::DeleteEUQMailbox", "SetupAction.cs");
            bool bGood = false;

            if (bInitWrapperSuccess)
            {
                try
                {
                    string strCmdLine = "Remove-Mailbox -Identity \"" + PSArgument.Escape(strReportMailboxName) + "\"" + " -Permanent $true";

                    utilDebug.LogMsg("Executing command: " + strCmdLine, "SetupAction.cs");
                   
                    CmdletWrapper.Invoke(strCmdLine);

                    bGood = true;
                }
                catch (System.Exception ex)
                {
                    utilDebug.LogException(ex, "SetupAction.cs");
                }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::DeleteEUQMailbox", "SetupAction.cs");

            return bGood;
        }
        /// <summary>
        /// Counts a user as present when Get-User returns at least one object; there is no init
        /// check or try block, so exceptions from Invoke reach the caller.
        /// </summary>
        public bool IsADUserExist(string strUserName)
        {
            bool bExisted = false;
            utilDebug.LogFuncCallIn("SetupActionImp::IsADUserExist", "SetupAction.cs");

            String strCmdLine = "Get-User -Identity \"" + PSArgument.Escape(strUserName) + "\"";

            utilDebug.LogMsg("Executing command: " + strCmdLine, "SetupAction.cs");
           
            ICollection<PSObject> results = CmdletWrapper.Invoke(strCmdLine);

            if (results.Count > 0)
            {
                utilDebug.LogMsg("Found user " + strUserName + " in AD", "SetupAction.cs");

                bExisted = true;
            }
            else
            {
                utilDebug.LogMsg("Cannot find user " + strUserName + " in AD", "SetupAction.cs");
            }

            utilDebug.LogFuncCallOut("SetupActionImp::IsADUserExist", "SetupAction.cs");

            return bExisted;
        }
        /// <summary>
        /// Uses Environment.MachineName, the local NetBIOS name, as the server whose databases are
        /// searched.
        /// </summary>
        public bool GetFirstMailboxDatabase(out string strFirstMailboxDatabaseName)
        {
 	        string strCurServerName = System.Environment.MachineName;
           
            return GetFirstMailboxDatabaseEx(strCurServerName, out strFirstMailboxDatabaseName);
        }

        /// <summary>
        /// Returns true if any returned entry has the role string OrgAdmin; other roles, or no
        /// result at all, give false. There is no try block, so exceptions reach the caller.
        /// </summary>
        public bool IsAccountHasExchangeAdminPrivilege(string strAccount)
        {
            bool bHasPrivilege = false;
            utilDebug.LogFuncCallIn("SetupActionImp::IsAccountHasExchangeAdminPrivilege", "SetupAction.cs");

            String strCmdLine = "Get-ExchangeAdministrator -Identity \"" + PSArgument.Escape(strAccount) + "\"";

            utilDebug.LogMsg("Executing command: " + strCmdLine, "SetupAction.cs");

            ICollection<PSObject> results = CmdletWrapper.Invoke(strCmdLine);

            if (results.Count > 0)
            {
                string strAdminRole = null;
                PSObject[] psObjs = new PSObject[results.Count];
                results.CopyTo(psObjs, 0);

                for (int i = 0; i < psObjs.Length; i++)
                {
                    // The loop does not stop at a match, so every role of the account is written
                    // to the log.
                    strAdminRole = psObjs[i].Properties["Role"].Value.ToString();
                    if (strAdminRole == "OrgAdmin")
                    {
                        bHasPrivilege = true;
                    }
                    utilDebug.LogMsg("Got role: " + strAdminRole, "SetupAction.cs");
                }
            }
            else
            {
                utilDebug.LogOpFail("No result returned for user " + strAccount, "SetupAction.cs");
            }

            utilDebug.LogFuncCallOut("SetupActionImp::IsAccountHasExchangeAdminPrivilege", "SetupAction.cs");

            return bHasPrivilege;
        }

        /// <summary>
        /// Variant of CreateEUQMailbox for a named server. On Exchange 2010 it also turns off RPC
        /// encryption on that server and grants SYSTEM full access, and its result comes from
        /// re-checking that the user exists.
        /// </summary>
        public bool CreateEUQMailboxEx(string strReportMailboxName, string strExchangeDomain, string strOrganizationalUnit, string sServerName)
        {
            utilDebug.LogFuncCallIn("SetupActionImp::CreateEUQMailboxEx", "SetupAction.cs");
            bool bGood = false;

            if (bInitWrapperSuccess)
            {
                try
                {
                    string strFirstMailboxDatabaseName = null;
                    if (GetFirstMailboxDatabaseEx(sServerName, out strFirstMailboxDatabaseName))
                    {
                        string strCmdLine = null;

                        if (IsADUserExist(strReportMailboxName))
                        {
                            strCmdLine = "Enable-Mailbox -Identity \"" + PSArgument.Escape(strReportMailboxName) + "\""
                                + " -Database \"" + PSArgument.Escape(strFirstMailboxDatabaseName) + "\"";

                            utilDebug.LogMsg("Executing command: " + strCmdLine, "SetupAction.cs");

                            CmdletWrapper.Invoke(strCmdLine);
                        }
                        else
                        {
                            strCmdLine = "New-Mailbox -Database \"" + PSArgument.Escape(strFirstMailboxDatabaseName) + "\"" +
                                " -UserPrincipalName \"" + PSArgument.Escape(strReportMailboxName) + "@" + PSArgument.Escape(strExchangeDomain) + "\"" +    //Use Report mailbox name to work as the erpt user
                                " -Name \"" + PSArgument.Escape(strReportMailboxName) + "\"" +                                          //Use Report mailbox name as the AD user name
                                " -OrganizationalUnit \"" + PSArgument.Escape(strOrganizationalUnit) + "\"" +                      //OU
                                " -Room";                                                                       //Must create a resource mailbox, else the EUQ or EUR will get mail recipient type

                            utilDebug.LogMsg("Executing command: " + strCmdLine, "SetupAction.cs");

                            CmdletWrapper.Invoke(strCmdLine);
                        }

                        strCmdLine = "Test-MapiConnectivity -Identity \"" + PSArgument.Escape(strReportMailboxName) + "\"";
                        utilDebug.LogMsg("Executing command: " + strCmdLine, "SetupAction.cs");
                        CmdletWrapper.Invoke(strCmdLine);

                        // The 2010 check reads the registry through
                        // ExchangeServer.GetExchangeVersion (the v14 key), while
                        // GetFirstMailboxDatabaseEx branches on CmdletWrapper.m_iExchVersion; the
                        // two decisions come from different sources.
                        if(ExchangeServer.GetExchangeVersion() == ExchangeVersion.Exchange2010)
                        {
                            //Change the default RPC Client Access to disable encryption. 
                            strCmdLine = "Set-RpcClientAccess -Server \"" + PSArgument.Escape(sServerName) + "\" -EncryptionRequired:$false";
                            // The server name is escaped and quoted like the other arguments, and
                            // -EncryptionRequired:$false uses colon syntax so the switch receives
                            // an explicit false.
                            utilDebug.LogMsg("Executing command: " + strCmdLine, "SetupAction.cs");
                            CmdletWrapper.Invoke(strCmdLine);

                            //Adding full permission to SYSTEM account
                            AddPermissionToEUQMailbox(strReportMailboxName, @"SYSTEM");
                        }

                        // Success here means the user can be found after all steps, not merely
                        // that the commands ran; a lookup that finds nothing gives false.
                        bGood = IsADUserExist(strReportMailboxName);
                    }
                    else
                    {
                        utilDebug.LogOpFail("Failed to retrieve mailbox database", "SetupAction.cs");
                    }
                }
                catch (System.Exception ex)
                {
                    utilDebug.LogException(ex, "SetupAction.cs");
                }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::CreateEUQMailboxEx", "SetupAction.cs");

            return bGood;
        }

        /// <summary>
        /// get the first mailbox database name from specific server
        /// only have the database name for Exchange 2010
        /// for Exchange 2007, the name is built from the storage group and the database name
        /// </summary>
        public bool GetFirstMailboxDatabaseEx(string strServerName, out string strFirstMailboxDatabaseName)
        {
            // Only the first object returned by Get-MailboxDatabase is used, in the order the
            // cmdlet returns them; the out value is reset to null before any result is read.
            bool bGood = false;
            utilDebug.LogFuncCallIn("SetupActionImp::GetFirstMailboxDatabaseEx", "SetupAction.cs");

            string strCmdLine = "Get-MailboxDatabase -Server \"" + PSArgument.Escape(strServerName) + "\"";

            utilDebug.LogMsg("Executing command: " + strCmdLine, "SetupAction.cs");

            ICollection<PSObject> results = CmdletWrapper.Invoke(strCmdLine);

            strFirstMailboxDatabaseName = null;

            if (results.Count > 0)
            {
                PSObject[] psObjs = new PSObject[results.Count];
                results.CopyTo(psObjs, 0);

                // Exchange 2010 databases are identified by name alone, while Exchange 2007 needs
                // the storage group as a prefix.
                if (CmdletWrapper.m_iExchVersion == CmdletWrapper.eExchVersion.MSFT_EXCH_2010)
                {
                    utilDebug.LogMsg("Exchange 2010: No storage group, check database name only.", "SetupAction.cs");
                    string strDBName = psObjs[0].Properties["Name"].Value.ToString();
                    strFirstMailboxDatabaseName = strDBName;    
                }
                else if (CmdletWrapper.m_iExchVersion == CmdletWrapper.eExchVersion.MSFT_EXCH_2007)
                {
                    utilDebug.LogMsg("Exchange 2007: Check storage group and database name.", "SetupAction.cs");
                    string strSGName = psObjs[0].Properties["StorageGroup"].Value.ToString();
                    string strDBName = psObjs[0].Properties["Name"].Value.ToString();
                    // For example, storage group SG1 and database DB1 give SG1\DB1.
                    strFirstMailboxDatabaseName = strSGName + @"\" + strDBName;
                }
                else
                {
                    // With any other version value the name stays null, and the log line below
                    // records it as empty.
                    utilDebug.LogMsg("Unknown Exchange server version.", "SetupAction.cs");
                }                
                
                utilDebug.LogMsg("Get mailbox database: " + strFirstMailboxDatabaseName, "SetupAction.cs");

                // Set whenever the cmdlet returned at least one database, whichever branch filled
                // in the name.
                bGood = true;
            }
            else
            {
                utilDebug.LogOpFail("No mailbox database has been found on server " + strServerName, "SetupAction.cs");
            }

            utilDebug.LogFuncCallOut("SetupActionImp::GetFirstMailboxDatabaseEx", "SetupAction.cs");

            return bGood;
        }

        /// <summary>
        /// get single property value for command
        /// </summary>
        public string GetClusterType(string command, string name)
        {
            // Runs the given command line unchanged and returns the named property of the first
            // result object as a string, or an empty string when nothing comes back; there is no
            // init check or try block.
            string value = "";
            utilDebug.LogFuncCallIn("SetupActionImp::GetClusterType", "SetupAction.cs");

            ICollection<PSObject> results = CmdletWrapper.Invoke(command);

            if (results.Count > 0)
            {               
                PSObject[] psObjs = new PSObject[results.Count];
                results.CopyTo(psObjs, 0);
                // Only the first object is read; a property named in name must exist on it for the
                // lookup to yield a value.
                value = psObjs[0].Properties[name].Value.ToString();
            }
            else
            {
                utilDebug.LogOpFail(command + "failed to get: " + name, "SetupAction.cs");
            }

            utilDebug.LogFuncCallOut("SetupActionImp::GetClusterType,value:" + value, "SetupAction.cs");
            
            return value;
        }


        public bool AddImpersonatePrivilegeForExchangeServerGroup()
        {
            utilDebug.LogFuncCallIn("SetupActionImp::AddImpersonatePrivilegeForExchangeServerGroup()", "SetupAction.cs");
            bool bGood = false;

            if (bInitWrapperSuccess)
            {
                try
                {
                    // The fixed assignment name SmexImpersonate is how
                    // RemoveImpersonatePrivilegeForExchangeServerGroup later finds this
                    // assignment, so the two strings must stay identical.
                    string strCmdLine = "New-ManagementRoleAssignment -Role ApplicationImpersonation" +
                                        " -SecurityGroup \"Exchange Servers\"" +
                                        " -name \"SmexImpersonate\"";

                    utilDebug.LogMsg("Executing command: " + strCmdLine, "SetupAction.cs");

                    CmdletWrapper.Invoke(strCmdLine);

                    bGood = true;
                }
                catch (System.Exception ex)
                {
                    utilDebug.LogException(ex, "SetupAction.cs");
                }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::AddImpersonatePrivilegeForExchangeServerGroup()", "SetupAction.cs");

            return bGood;
        }

        public bool RemoveImpersonatePrivilegeForExchangeServerGroup()
        {
            utilDebug.LogFuncCallIn("SetupActionImp::RemoveImpersonatePrivilegeForExchangeServerGroup()", "SetupAction.cs");
            bool bGood = false;

            if (bInitWrapperSuccess)
            {
                try
                {
                    // Removes by the name given when the assignment was created; -Confirm:$false
                    // suppresses the prompt for this cmdlet.
                    string strCmdLine = "Remove-ManagementRoleAssignment -identity \"SmexImpersonate\"  -Confirm:$false ";

                    utilDebug.LogMsg("Executing command: " + strCmdLine, "SetupAction.cs");

                    CmdletWrapper.Invoke(strCmdLine);

                    bGood = true;
                }
                catch (System.Exception ex)
                {
                    utilDebug.LogException(ex, "SetupAction.cs");
                }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::RemoveImpersonatePrivilegeForExchangeServerGroup()", "SetupAction.cs");

            return bGood;
        }


        /// <summary>
        /// Passes the caller's command to Invoke without escaping or quoting, so the caller is
        /// responsible for building a valid command line; true means no exception was thrown.
        /// </summary>
        public bool ExecutePSCommand(string command)
        {
            utilDebug.LogFuncCallIn("SetupActionImp::ExecutePSCommand()", "SetupAction.cs");

            bool bGood = false;

            if (bInitWrapperSuccess)
            {
              try
              {
                utilDebug.LogMsg("ExecutePSCommand: " + command, "SetupAction.cs");

                CmdletWrapper.Invoke(command);

                bGood = true;
              }
              catch (System.Exception ex)
              {
                utilDebug.LogException(ex, "SetupAction.cs");
              }
            }
            
            utilDebug.LogFuncCallOut("SetupActionImp::ExecutePSCommand()", "SetupAction.cs");

            return bGood;
        }

        /// <summary>
        /// Runs only when the wrapper initialised and the registry reports Exchange 2010; in every
        /// other case it returns false without running anything.
        /// </summary>
        public bool AddPermissionToEUQMailbox(string strEUQMailboxName, string strUserName)
        {
            utilDebug.LogFuncCallIn("SetupActionImp::AddPermissionToEUQMailbox(" + strEUQMailboxName + "," + strUserName + ")" , "SetupAction.cs");

            bool bGood = false;
            string strCmdLine;   

            if (bInitWrapperSuccess && 
                (ExchangeServer.GetExchangeVersion() == ExchangeVersion.Exchange2010) 
                )
            {
              try
              {
                // In these verbatim strings a doubled quote produces one literal quote character,
                // so both values end up inside double quotes after escaping.
                strCmdLine = @"Add-MailboxPermission -Identity """ + PSArgument.Escape(strEUQMailboxName) + @""" -User """ + PSArgument.Escape(strUserName) + @""" -AccessRights FullAccess -InheritanceType all";

                utilDebug.LogMsg("Executing command: " + strCmdLine, "SetupAction.cs");

                CmdletWrapper.Invoke(strCmdLine);

                bGood = true;
              }
              catch (System.Exception ex)
              {
                utilDebug.LogException(ex, "SetupAction.cs");
              }
            }

            utilDebug.LogFuncCallOut("SetupActionImp::AddPermissionToEUQMailbox()", "SetupAction.cs");

            return bGood;
        }

        /// <summary>
        /// Looks up the database of the mailbox EUQ_ followed by this host's DNS name, reads that
        /// database's RpcClientAccessServer, turns off RPC encryption on it and returns its name;
        /// if any step finds nothing or throws, it returns an empty string.
        /// </summary>
        public string GetNonRPCEncryptionRequiredClientAccessServer()
        {
            utilDebug.LogFuncCallIn("SetupActionImp::GetNonRPCEncryptionRequiredClientAccessServer", "SetupAction.cs");

            string strCmdLine = @"Get-Mailbox -Identity ";
            string strPropDatabase = "Database";
            string strDatabase = "";
            string strCASServer = "";

            try
            {
                // For a host named MAILSRV the mailbox identity becomes EUQ_MAILSRV.
                string HostName = "EUQ_" + Dns.GetHostName();
                strCmdLine = strCmdLine + HostName;
                // The select pipeline narrows each result to its Database property, which is read
                // by name below.
                strCmdLine = strCmdLine + @" |select database";
                utilDebug.LogMsg("Execute command: " + strCmdLine, "SetupAction.cs");
                ICollection<PSObject> results = CmdletWrapper.Invoke(strCmdLine);

                if (results.Count > 0)
                {
                    PSObject[] psObjs = new PSObject[results.Count];
                    results.CopyTo(psObjs, 0);

                    utilDebug.LogMsg("Collection number=" + Convert.ToString(results.Count), "SetupAction.cs");
                    strDatabase = psObjs[0].Properties[strPropDatabase].Value.ToString();
                    
                    strCmdLine =  @"Get-MailboxDatabase -Identity """;
                    strCmdLine = strCmdLine + PSArgument.Escape(strDatabase);
                    strCmdLine = strCmdLine + @""" |select RpcClientAccessServer";
                    utilDebug.LogMsg("Execute command: " + strCmdLine, "SetupAction.cs");

                    ICollection<PSObject> results1 = CmdletWrapper.Invoke(strCmdLine);

                    if (results1.Count > 0)
                    {
                        PSObject[] psObjs1 = new PSObject[results1.Count];
                        results1.CopyTo(psObjs1, 0);

                        utilDebug.LogMsg("Collection number=" + Convert.ToString(results1.Count), "SetupAction.cs");
                        string strPropRpcClientAccessServer = "RpcClientAccessServer";
                        // Only the first result's server is used; this name is the method's return
                        // value.
                        strCASServer = psObjs1[0].Properties[strPropRpcClientAccessServer].Value.ToString();

                        utilDebug.LogMsg("Succeed to get CSA server:" + strCASServer, "SetupAction.cs");

                        //Change the RPC Client Access to non encryption required
                        strCmdLine = "Set-RpcClientAccess -Server \"" + PSArgument.Escape(strCASServer) + "\" -EncryptionRequired:$false";
                        utilDebug.LogMsg("Execute command: " + strCmdLine, "SetupAction.cs");

                        // The server name is returned even though the output of
                        // Set-RpcClientAccess is not checked; only an exception, caught below,
                        // skips the return of a value.
                        CmdletWrapper.Invoke(strCmdLine);
                    }
                }
            }
            catch (System.Exception ex)
            {
                utilDebug.LogException(ex, "SetupAction.cs");
            }

            utilDebug.LogFuncCallOut("SetupActionImp::GetNonRPCEncryptionRequiredClientAccessServer", "SetupAction.cs");

            return strCASServer;
        }
        #endregion

        #region Private Members

        /// <summary>
        /// Set once in the constructor and read by the guarded methods and the finaliser; it is
        /// never changed after construction.
        /// </summary>
        private bool bInitWrapperSuccess;
        /// <summary>
        /// Held so the finaliser can call Uninit on it; command execution itself goes through the
        /// static CmdletWrapper.Invoke.
        /// </summary>
        private CmdletWrapper wrapper;

        #endregion
    }
}
