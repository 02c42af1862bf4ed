using System;
using System.Collections.Generic;
using System.Text;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;

namespace AlmeZo.SMEX.Utilities
{
    /// <summary>
    /// versions of MS Exchange
    /// </summary>
    [Guid("C2A92FB6-5885-48a8-A808-429842142B76")]
    public enum ExchangeVersion
    {
        Exchange2003    = 0,
        Exchange2007    = 1,
        Exchange2010    = 2
    }

    /// <summary>
    /// Keeps values literal when they are placed inside a double-quoted PowerShell argument
    /// </summary>
    internal static class PSArgument
    {
        /// <summary>
        /// Returns null unchanged, so callers that concatenate the result into a command get an
        /// empty argument rather than an exception.
        /// </summary>
        internal static string Escape(string value)
        {
            if (null == value)
            {
                return value;
            }

            // Capacity is only a starting size; each escaped character adds one more, so the
            // result can be up to twice the input length.
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                // Prefixes the PowerShell escape character before backtick, straight double quote,
                // dollar sign and the three typographic double quotes, because PowerShell also
                // treats the curly quotes as string delimiters. Example: a"b$c becomes a`"b`$c, so
                // the value cannot end the quoted argument or start a variable expansion.
                if (ch == '`' || ch == '"' || ch == '$' || ch == '\u201C' || ch == '\u201D' || ch == '\u201E')
                {
                    sb.Append('`');
                }
                sb.Append(ch);
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// ExchangeServer class which implements IExchangeServer interface.
    /// It wraps the exchange server cmdlet such as get-exchangeserver,get-storagegroup,get-queue/
    /// get-mailboxdatabase/get-publicfolderdatabase etc...
    /// </summary>
    [Guid("4e32ba87-b446-33c0-a47c-0513d3201ef8")]
    public class ExchangeServer : IExchangeServer
    {
        #region Static Methods

        /// <summary>
        /// Get exchange version
        /// </summary>
        /// <returns>ExchangeVersion version, see the definition of ExchangeVersion</returns>
        public static ExchangeVersion GetExchangeVersion()
        {
            // Only the presence of the v14 key is checked: any machine without it is reported as
            // Exchange2007, and Exchange2003 is never returned.
            Microsoft.Win32.RegistryKey lmKey = Microsoft.Win32.Registry.LocalMachine;
            Microsoft.Win32.RegistryKey srKey = lmKey.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v14");
            if (srKey != null)
                srKey.Close();

            return (srKey != null) ? ExchangeVersion.Exchange2010 : ExchangeVersion.Exchange2007;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Get all exchange servers
        /// </summary>
        /// <returns>All exchange servers that this computer can manage</returns>
        public string GetAllServer()
        {
            return CmdletWrapper.GetAllObjectsName("Get-ExchangeServer", "Name");
        }

        /// <summary>
        /// Opens the specified exchange server
        /// </summary>
        /// <param name="strExServerName">The name of the exchange server</param>
        /// <returns>true/false if the exchange server exist or not</returns>
        public bool Open(string strExServerName)
        {
            // The name is stored even when the lookup fails, so GetName still returns it after a
            // false result.
            m_strExServerName = strExServerName;
            m_exServer = null;

            try
            {
                // The name is escaped because it sits inside a double-quoted argument; only the
                // first returned object is kept, and any later ones are ignored.
                ICollection<PSObject> result = CmdletWrapper.Invoke("Get-ExchangeServer -Identity \"" + PSArgument.Escape(m_strExServerName) + "\"");                

                foreach (PSObject obj in result)
                {
                    m_exServer = obj;
                    break;
                }//end foreach
            }
            catch( System.Exception e)
            {
                utilDebug.LogException(e, "ExchangeServer::Open()");

                // A failed lookup leaves the server object null, which makes every later query on
                // this instance return an empty or no-role result.
                m_exServer = null;
            }//end try...catch


            return (null != m_exServer);
        }

        /// <summary>
        /// Gets the name of the exchange server
        /// </summary>
        /// <returns>the name of the exchange server</returns>
        public string GetName()
        {
            return m_strExServerName;
        }

        /// <summary>
        /// Gets the role of the exchange server
        /// </summary>
        /// <returns>the role of the exchange server</returns>
        public ServerRoleBitValues GetServerRole()
        {
            if (null != m_exServer)
            {
                ServerRoleBitValues role = ServerRoleBitValues.NoRole;

                // Maps each boolean property of the cmdlet output to its role flag; the table size
                // must match the number of entries filled in below.
                ServerRolePropertyTable[] table = new ServerRolePropertyTable[6];
                table[0].roleProperty   = "IsEdgeServer";
                table[0].roleValue      = ServerRoleBitValues.GatewayServer;
                table[1].roleProperty   = "IsHubTransportServer"; 
                table[1].roleValue      = ServerRoleBitValues.BridgeheadServer;
                table[2].roleProperty   = "IsMailboxServer";       
                table[2].roleValue      = ServerRoleBitValues.MailboxServer;
                table[3].roleProperty   = "IsClientAccessServer";  
                table[3].roleValue      = ServerRoleBitValues.ClientAccessServer;
                table[4].roleProperty   = "IsUnifiedMessagingServer"; 
                table[4].roleValue      = ServerRoleBitValues.UnifiedMessagingServer;
                table[5].roleProperty   = "IsProvisionedServer";  
                table[5].roleValue      = ServerRoleBitValues.ProvisionedServer;

                try
                {
                    foreach (ServerRolePropertyTable item in table)
                    {
                        PSPropertyInfo info = m_exServer.Properties[item.roleProperty];

                        if (null != info)
                        {
                            // The cast throws if the property holds a non-boolean or null; the
                            // catch then returns whatever roles were gathered before the failing
                            // entry.
                            if (true == (bool)info.Value)           //ServerRole the exchange server has
                            {
                                role |= item.roleValue;
                            }//end if if ( true == (bool)info.Value )
                            }//end if ( null != info )
                    }//end foreach
                }
                catch (System.Exception e)
                {
                    utilDebug.LogException(e, "ExchangeServer::GetServerRole()");
                }//end try...catch

                return role;

            }//end if ( null != m_exServer )

            // NoRole is its own bit rather than zero, so callers can tell no role apart from
            // FrontendTransportServer, which is zero.
            return ServerRoleBitValues.NoRole;
        }

        /// <summary>
        /// Gets the storage groups of this exchange server
        /// </summary>
        /// <returns>the storage groups of this exchange server</returns>
        public string GetStoreGroups()
        {
            string result = "";

            if (null != m_exServer)
            {
                result = CmdletWrapper.GetAllObjectsName("Get-StorageGroup -Server \"" + PSArgument.Escape(m_strExServerName) + "\"", "Name");
            }

            return result;
        }
        
        /// <summary>
        /// Gets the queues of the exchange server
        /// </summary>
        /// <returns>the queues of this exchange server</returns>
        public string GetQueues()
        {
            string result = "";

            if (null != m_exServer)
            {
                result = CmdletWrapper.GetAllObjectsName("Get-Queue -Server \"" + PSArgument.Escape(m_strExServerName) + "\"", "Identity");
            }

            return result;
        }

        public string GetQueuesByGTCount(int count)
        {
            string result = "";

            if (null != m_exServer)
            {
                // count is formatted with the current culture.
                result = CmdletWrapper.GetAllObjectsName("Get-Queue -Server \"" + PSArgument.Escape(m_strExServerName) + "\"" + " -Filter {MessageCount -gt " + count + "}", "Identity");
            }

            return result;
        }

        /// <summary>
        /// Gets the mailbox databases of the exchange server
        /// </summary>
        /// <returns>the mailbox databases of this exchange server</returns>
        public string GetMailboxDBs()
        {
            // Unlike the other queries, this one does not check whether Open succeeded, so it also
            // runs with a null or unopened server name.
            return CmdletWrapper.GetAllObjectsName("Get-MailboxDatabase -Server \"" + PSArgument.Escape(m_strExServerName) + "\"", "Name");
        }

        /// <summary>
        /// Gets the public folder databases of the exchange server
        /// </summary>
        /// <returns>the public folder databases of this exchange server</returns>
        public string GetPublicFolderDBs()
        {
            return CmdletWrapper.GetAllObjectsName("Get-PublicFolderDatabase -Server \"" + PSArgument.Escape(m_strExServerName) + "\"", "Name");
        }

        #endregion

        #region Private Members

        private string m_strExServerName = null;               //The name of the exchange server
        private PSObject m_exServer = null;                     //The underlying exchange server object

        private struct ServerRolePropertyTable
        {
            public string roleProperty;                 //Property name defined in the Exchange cmdlet
            public ServerRoleBitValues roleValue;       //Role that match the property name
        };

        #endregion
    }
}
