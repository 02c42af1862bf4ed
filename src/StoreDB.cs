/*
 * Wraps one mailbox or public folder database that is fetched with the -status switch through the
 * shared runspace. Open finds it by server, group and name, or by name alone when the group is
 * null. OpenByGUID finds it by an identity string and then fills the server, group and name fields
 * from the object itself. The getters read properties of the cached object and fall back to an
 * empty string or a default status when nothing was opened. GetCopyStatus instead runs its own
 * cmdlet, built from the stored database and server names.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;

namespace AlmeZo.SMEX.Utilities
{
    [Guid("e204ac05-ac79-31af-b538-9a8cdabdc43f")]
    public class StoreDB : IStoreDB
    {
        /// <summary>
        /// Public fields set by Open or OpenByGUID; GetCopyStatus builds its identity from the
        /// server and database names stored here.
        /// </summary>
        public string m_strExServerName = null;
        public string m_strSGName = null;
        public string m_strDBName = null;
        /// <summary>
        /// First object returned by the last Open or OpenByGUID, or null if that call found
        /// nothing; every property getter checks it.
        /// </summary>
        PSObject m_StoreDB = null;

        /// <summary>
        /// Returns false for any other StoreDBType before running a cmdlet. Only the first result
        /// object is kept; an empty result leaves m_StoreDB null, so a reused instance does not
        /// report the previous database.
        /// </summary>
        public bool Open(StoreDBType dbType, string strExServerName, string strSGName, string strDBName)
        {
            utilDebug.LogFuncCallIn("StoreDB::Open(),strDBName=" + strDBName, "StoreDB.cs" );
            m_strExServerName = strExServerName;
            m_strSGName = strSGName;
            m_strDBName = strDBName;
            m_StoreDB = null;
            string sType = "";
            
            if (dbType == StoreDBType.Mailbox)
                sType = "Get-MailboxDatabase";
            else if (dbType == StoreDBType.PublicFolder)
                sType = "Get-PublicFolderDatabase";
            else
                return false;

            try
            {
                ICollection<PSObject> objects;
                // A null group selects the name-only identity used in the 2010 walk; otherwise the
                // identity is server\group\database. Both forms pass -status, and GetStatus reads
                // the Mounted property from the result.
                if (m_strSGName == null)
                {									
                    objects = CmdletWrapper.Invoke(sType + " -Identity \"" + CmdletWrapper.EscapeArgument(m_strDBName) + "\" -status");									
                }
                else
                {
                    objects = CmdletWrapper.Invoke(
                        sType + " -Identity \"" +
						CmdletWrapper.EscapeArgument(m_strExServerName) + "\\" +
                        CmdletWrapper.EscapeArgument(m_strSGName) + "\\" +
                        CmdletWrapper.EscapeArgument(m_strDBName) + "\" -status");
                }

                foreach (PSObject obj in objects)
                {
                    m_StoreDB = obj;
                    break;
                }
            }
            catch (Exception e)
            {
                m_StoreDB = null;
                utilDebug.LogException(e, "StoreDB::Open()");
            }

            utilDebug.LogFuncCallOut("StoreDB::Open()", "StoreDB.cs");
            return m_StoreDB != null;
        }

        /// <summary>
        /// Unlike Open, this takes the stored names from the found object, so they become empty
        /// strings when no database matched.
        /// </summary>
        public bool OpenByGUID(StoreDBType dbType, string strGUID)
        {
            string sType = "";
            if (dbType == StoreDBType.Mailbox)
                sType = "Get-MailboxDatabase";
            else if (dbType == StoreDBType.PublicFolder)
                sType = "Get-PublicFolderDatabase";
            else
                return false;

            m_StoreDB = null;
            try
            {
                ICollection<PSObject> objects = CmdletWrapper.Invoke(sType + " -Identity \"" + CmdletWrapper.EscapeArgument(strGUID) + "\" -status");
                foreach (PSObject obj in objects)
                {
                    m_StoreDB = obj;
                    break;
                }

                // These run after m_StoreDB is set, and GetStringProperty returns "" while it is
                // still null.
                m_strExServerName = GetStringProperty("ServerName");
                m_strSGName = GetStringProperty("StorageGroupName");
                m_strDBName = GetStringProperty("Name");
            }
            catch (Exception e)
            {
                m_StoreDB = null;
                utilDebug.LogException(e, "StoreDB::OpenByGUID()");
            }

            return m_StoreDB != null;
        }

        public string GetName()
        {
            return m_strDBName;
        }

        public string GetGUID()
        {
            return GetStringProperty("GUID");
        }

        public StoreDBStatus GetStatus()
        {
            utilDebug.LogFuncCallIn("GetStatus()", "StoreDB.cs" ); 
            // Starts at Dismounting and switches to Mounting only when Mounted is true; a missing
            // object or property, or a value that is not a bool, keeps Dismounting.
            StoreDBStatus dbStatus = StoreDBStatus.Dismounting;

            if (m_StoreDB != null)
            {
                try
                {
                    PSPropertyInfo pt = m_StoreDB.Properties["Mounted"];
                    if (pt != null)
                    {
                        if ((bool)pt.Value == true)
                        {
                            dbStatus = StoreDBStatus.Mounting;  //mounted service
                        }
                    }
                }
                catch (Exception e)
                {
                    utilDebug.LogException(e, "StoreDB::GetStatus()");
                }

            }

            utilDebug.LogFuncCallOut("GetStatus()", "StoreDB.cs"); 
            return dbStatus;
        }

        public StoreDBCopyStatus GetCopyStatus()
        {
            utilDebug.LogFuncCallIn("GetCopyStatus()", "StoreDB.cs");
            StoreDBCopyStatus dbcstatus = StoreDBCopyStatus.Others;

            // Only the 2010 path queries copy status; any other version reports Mounted without
            // running a cmdlet.
            if (ExchangeServer.GetExchangeVersion() == ExchangeVersion.Exchange2010)
            {
                try
                {
                    // The identity is database\server, the reverse of the order Open uses.
                    // Example: DB1 on SRV gives DB1\SRV.
                    string strCmdlet = "Get-MailboxDatabaseCopyStatus -identity \"" + CmdletWrapper.EscapeArgument(m_strDBName) + "\\" + CmdletWrapper.EscapeArgument(m_strExServerName) + "\"";
                    utilDebug.LogMsg(strCmdlet, "StoreDB::GetDBCopyStatus()");
                    ICollection<PSObject> objects = CmdletWrapper.Invoke(strCmdlet);

                    PSObject psObj=null;
                    foreach (PSObject obj in objects)
                    {
                        psObj = obj;
                        break;
                    }

                    if (psObj != null)
                    {
                        PSPropertyInfo pt = psObj.Properties["status"];
                        if (pt != null)
                        {
                            // The status text is compared exactly and case-sensitively, so only
                            // Mounted and Healthy map to their own values. Any other text, a
                            // missing result, a missing status property or an exception leaves
                            // Others.
                            if (pt.Value.ToString() == "Mounted")
                            {
                                dbcstatus = StoreDBCopyStatus.Mounted;  //mounted service
                            }
                            else if (pt.Value.ToString() == "Healthy")
                            {
                                dbcstatus = StoreDBCopyStatus.Healthy;   //healthy service
                            }
                            else
                            {
                                dbcstatus = StoreDBCopyStatus.Others;   //can't get copy status
                            }
                        }
                    }
                    else
                    {
                        dbcstatus = StoreDBCopyStatus.Others;
                    }
                }
                catch (Exception e)
                {
                    dbcstatus = StoreDBCopyStatus.Others;
                    utilDebug.LogException(e, "StoreDB::GetCopyStatus()");
                }

            }
            else
            {
                dbcstatus = StoreDBCopyStatus.Mounted;  //2007 service, must mounted
            }

            utilDebug.LogFuncCallOut("GetCopyStatus()", "StoreDB.cs");
            return dbcstatus;
        }

        /// <summary>
        /// The empty string returned on failure is what Main's checks rely on to skip databases
        /// that did not open.
        /// </summary>
        public string GetEdbFilePath()
        {
            return GetStringProperty("EdbFilePath");
        }

        public string GetStmFilePath()
        {
            return GetStringProperty("StmFilePath");
        }

        /// <summary>
        /// Reads LogFolderPath the same way GetStringProperty does, returning "" when nothing was
        /// opened or the property is missing.
        /// </summary>
        public string GetTransactionLogFilePath()
        {
            string strResult = "";

            if (m_StoreDB != null)
            {
                try
                {
                    PSPropertyInfo pt = m_StoreDB.Properties["LogFolderPath"];
                    if (pt != null)
                    {
                        strResult = pt.Value.ToString();
                    }
                }
                catch (Exception e)
                {
                    utilDebug.LogException(e, "StorageGroup::GetTransactionLogFilePath()");
                }
            }

            return strResult;
        }

        /// <summary>
        /// Shared reader for string properties: it returns the value's ToString, or "" when no
        /// object is open or the property is absent. A null value also gives "", after the
        /// resulting exception is logged.
        /// </summary>
        string GetStringProperty(string strPropertyName)
        {
            string strResult = "";

            if (m_StoreDB != null)
            {
                try
                {
                    PSPropertyInfo pt = m_StoreDB.Properties[strPropertyName];
                    if (pt != null)
                    {
                        strResult = pt.Value.ToString();
                    }
                }
                catch (Exception e)
                {
                    utilDebug.LogException(e, "StoreDB::GetStringProperty()");
                }
            }

            return strResult;
        }
    }
}
