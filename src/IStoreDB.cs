/*
 * Describes a store database, opened either by type, server, storage group and name or by type and
 * GUID, then queried for its name, GUID, status and file paths.
 */
using System;

namespace AlmeZo.SMEX.Utilities
{
	[System.Runtime.InteropServices.Guid("135e20b6-d265-3b79-9ecb-8fe47c7ceb34")]
	public interface IStoreDB
	{
		bool Open(StoreDBType dbType, string strExServerName, string strSGName, string strDBName);
		bool OpenByGUID(StoreDBType dbType, string strGUID);
		string GetName();
		string GetGUID();
		StoreDBStatus GetStatus();
		StoreDBCopyStatus GetCopyStatus();
		string GetEdbFilePath();
		string GetStmFilePath();
		string GetTransactionLogFilePath();
	}
}
