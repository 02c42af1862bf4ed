/*
 * Describes a storage group that is opened by server and group name, then queried for its name,
 * recovery flag, log path and databases.
 */
using System;

namespace AlmeZo.SMEX.Utilities
{
    [System.Runtime.InteropServices.Guid("6f017de7-9933-3f8f-b08b-adb6fc236a92")]
    public interface IStorageGroup
    {
        bool Open(string strExServerName, string strSGName); 
        string GetName();
        bool IsRecoveryStorageGroup();
        string GetTransactionLogFilePath();
        string GetMailboxDBs();
        string GetPublicFolderDBs();
    }
}
