/*
 * Wraps one storage group addressed as server\group: Open fetches it with Get-StorageGroup and
 * caches the first result, and the getters read its properties or run further cmdlets scoped to
 * it. Every getter returns a neutral value, false or an empty string, when Open found nothing or a
 * property is missing. This lets callers such as Main chain calls without checking what Open
 * returned.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;


namespace AlmeZo.SMEX.Utilities
{
    [Guid("7ec54eb6-6e81-39ef-93d5-bf414c5d6240")]
    public class StorageGroup : IStorageGroup
    {
        string m_strExServerName = null;
        string m_strSGName = null;
        PSObject m_StorageGroup = null;

        public bool Open(string strExServerName, string strSGName)
        {
            m_strExServerName = strExServerName;
            m_strSGName = strSGName;
            // Cleared first so that a failed lookup does not leave the previous group cached.
            m_StorageGroup = null;

            try
            {
                // Server and group are escaped separately and joined by a backslash inside one
                // pair of double quotes. Example: SRV and SG1 give Get-StorageGroup -Identity
                // "SRV\SG1".
                ICollection<PSObject> objects = CmdletWrapper.Invoke(
                "Get-StorageGroup -Identity \"" +
                CmdletWrapper.EscapeArgument(m_strExServerName) + "\\" +
                CmdletWrapper.EscapeArgument(m_strSGName) + "\"");

                foreach (PSObject obj in objects)
                {
                    m_StorageGroup = obj;
                    break;
                }
            }
            catch (Exception e)
            {
                m_StorageGroup = null;
                utilDebug.LogException(e, "StorageGroup::Open()");
            }

            return m_StorageGroup != null;
        }

        public string GetName()
        {
            return m_strSGName;
        }

        public bool IsRecoveryStorageGroup()
        {
            if (m_StorageGroup != null)
            {
                try
                {
                    PSPropertyInfo pt = m_StorageGroup.Properties["RecoveryOnly"];
                    if (pt != null)
                    {
                        // RecoveryOnly decides the result; a value that is not a bool throws, is
                        // logged, and gives false.
                        return (bool)pt.Value;
                    }
                }
                catch (Exception e)
                {
                    utilDebug.LogException(e, "StorageGroup::IsRecoveryStorageGroup()");
                }
            }
            return false;
        }

        public string GetTransactionLogFilePath()
        {
            string strResult = "";

            if (m_StorageGroup != null)
            {
                try
                {
                    PSPropertyInfo pt = m_StorageGroup.Properties["LogFolderPath"];
                    if (pt != null)
                    {
                        // A null LogFolderPath value makes ToString throw; the exception is logged
                        // and the empty default is returned.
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
        /// Lists this group's mailbox databases as ';'-terminated names through GetAllObjectsName,
        /// or "" when the group was not opened; GetPublicFolderDBs below does the same with
        /// Get-PublicFolderDatabase.
        /// </summary>
        public string GetMailboxDBs()
        {
            string strGetDBs = "";

            if (m_StorageGroup != null)
            {
                strGetDBs = CmdletWrapper.GetAllObjectsName(
                    "Get-MailboxDatabase -StorageGroup \"" +
                    CmdletWrapper.EscapeArgument(m_strExServerName) + "\\" +
                    CmdletWrapper.EscapeArgument(m_strSGName) + "\"", "Name");
            }
            
            return strGetDBs;
        }

        public string GetPublicFolderDBs()
        {
            string strGetDBs = "";

            if (m_StorageGroup != null)
            {
                strGetDBs = CmdletWrapper.GetAllObjectsName(
                    "Get-PublicFolderDatabase -StorageGroup \"" +
                    CmdletWrapper.EscapeArgument(m_strExServerName) + "\\" +
                    CmdletWrapper.EscapeArgument(m_strSGName) + "\"", "Name");
            }

            return strGetDBs;
        }
    }
}
