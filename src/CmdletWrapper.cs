/*
 * Hosts one process-wide PowerShell runspace with the Exchange management snap-in, and uses it to
 * collect Exchange file and folder paths into two registry values. Init and Uninit reference-count
 * the static runspace under one lock. Invoke runs cmdlet text through that runspace, and the
 * StorageGroup, StoreDB and Queue classes build that text with EscapeArgument. Main runs once per
 * machine under a global mutex and picks the 2007 or 2010 walk from the version Init detected. It
 * gathers log folders and database files as '|'-terminated lists, adds transport folders, merges
 * both lists with the registry's existing values through RemoveDuplicates and writes them back.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;

using System.Security.Principal;
using System.Security.AccessControl;
using Microsoft.Win32;


namespace AlmeZo.SMEX.Utilities
{
    /// <summary>
    /// All state here is static, so every instance of the class shares one runspace and one
    /// reference count.
    /// </summary>
    [Guid("f3653982-6d77-3247-8f50-178207a38930")]
    public class CmdletWrapper : ICmdletWrapper
    {
        /// <summary>
        /// Counts successful Init calls not yet matched by Uninit; 0 means no open runspace. It is
        /// read and written only under m_lockInitialize.
        /// </summary>
        static int m_iInitSuccessful = 0;
        /// <summary>
        /// Guards initialisation, teardown and every Invoke, so no cmdlet runs while the runspace
        /// is being created or closed, and no two cmdlets run at once.
        /// </summary>
        static object m_lockInitialize = new object();

        static Runspace m_runspace;
        static RunspaceInvoke m_runspaceInvoke;

        public enum eExchVersion
        {
            MSFT_EXCH_2007 = 0,
            MSFT_EXCH_2010 = 1
        };
        /// <summary>
        /// Set by Init from the registry; Main branches on it, so it only has meaning after Init
        /// has run.
        /// </summary>
        public static eExchVersion m_iExchVersion = eExchVersion.MSFT_EXCH_2007;

        public bool Init()
        {
            lock (m_lockInitialize)
            {
                // Only the first caller, or the first caller after a failed attempt, builds the
                // runspace; a failure leaves the count at 0 so a later Init tries again.
                if (m_iInitSuccessful <= 0)
                {
                    try
                    {
                        RunspaceConfiguration runspaceConfiguration = RunspaceConfiguration.Create();
                        PSSnapInException snapInException = null;
                        
                        RegistryKey registry = Microsoft.Win32.Registry.LocalMachine;
                        // The presence of this subkey alone decides the version; a missing key
                        // falls back to 2007.
                        RegistryKey regKey = registry.OpenSubKey("SOFTWARE\\Microsoft\\ExchangeServer\\v14");
                        if (regKey != null)
                        {
                            m_iExchVersion = eExchVersion.MSFT_EXCH_2010;
                            regKey.Close();
                        }
                        else
                            m_iExchVersion = eExchVersion.MSFT_EXCH_2007;

                        // Each version has its own snap-in name, and the snap-in is added to the
                        // configuration that the runspace is then created from.
                        if (m_iExchVersion == eExchVersion.MSFT_EXCH_2010)
                            runspaceConfiguration.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out snapInException);
                        else
                            runspaceConfiguration.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.Admin", out snapInException);

                        m_runspace = RunspaceFactory.CreateRunspace(runspaceConfiguration);
                        m_runspace.Open();

                        // RunspaceInvoke is bound to this runspace and is the only path Invoke
                        // uses to run commands.
                        m_runspaceInvoke = new RunspaceInvoke(m_runspace);
                        // Set only after every step above has succeeded, so a true return from
                        // Init means the runspace is open.
                        m_iInitSuccessful = 1;
                    }
                    catch (Exception e)
                    {
                        utilDebug.LogException(e, "CmdletWrapper::Init()");
                    }
                }
                else
                {
                    // Already initialised: only count the extra user, so that user's matching
                    // Uninit does not close the runspace while others still use it.
                    m_iInitSuccessful++;
                }

            }

            // Example: the first Init sets the count to 1 and returns true, a second Init makes it
            // 2, and two Uninit calls bring it back to 0 and close the runspace.
            return m_iInitSuccessful > 0;
        }

        public void Uninit()
        {
            lock (m_lockInitialize)
            {
                // Decrement first; only the caller that brings the count to zero or below tears
                // the runspace down.
                --m_iInitSuccessful;
                if (m_iInitSuccessful <= 0)
                {
                    try
                    {
                        // RunspaceInvoke is disposed before its runspace is closed; resetting to 0
                        // afterwards keeps a count driven negative by extra Uninit calls from
                        // staying below zero.
                        m_runspaceInvoke.Dispose();
                        m_runspace.Close();
                        m_iInitSuccessful = 0;
                    }
                    catch (Exception e)
                    {
                        utilDebug.LogException(e, "CmdletWrapper::Uninit()");
                    }
                }
            }
        }

        /// <summary>
        /// Runs cmdlet text through the shared runspace and returns its result objects, with the
        /// lock serialising calls; it expects Init to have succeeded. Pipeline exceptions
        /// propagate, and every caller shown here catches and logs them.
        /// </summary>
        internal static ICollection<PSObject> Invoke(string strCmdlet)
        {
            lock (m_lockInitialize)
            {
                return m_runspaceInvoke.Invoke(strCmdlet);
            }
        }

        /// <summary>
        /// Prepares a value for use inside a double-quoted PowerShell string. The backtick,
        /// PowerShell's escape character, is doubled first, so the backticks added by the later
        /// replacements are not doubled again. Straight and typographic double quotes, which would
        /// end the string, and $, which would start variable expansion, each get a backtick.
        /// Example: a"b$c becomes a`"b`$c.
        /// </summary>
        internal static string EscapeArgument(string strValue)
        {
            // Null stays null; concatenated into a command it leaves the quoted argument empty.
            if (strValue == null)
                return null;

            return strValue.Replace("`", "``")
                           .Replace("\"", "`\"")
                           .Replace("\u201C", "`\u201C")
                           .Replace("\u201D", "`\u201D")
                           .Replace("\u201E", "`\u201E")
                           .Replace("$", "`$");
        }

        /// <summary>
        /// Runs a cmdlet and joins the named property of each result, each value followed by ';'.
        /// Example: results named DB1 and DB2 with strName "Name" give DB1;DB2;. Results without
        /// the property are skipped. An exception is logged and whatever was gathered before it is
        /// returned, so an empty string means either nothing was found or the call failed early.
        /// </summary>
        internal static string GetAllObjectsName(string strCmdlet, string strName)
        {
            string strAllObjectsName = "";

            try
            {
                ICollection<PSObject> objects = CmdletWrapper.Invoke(strCmdlet);
                foreach (PSObject obj in objects)
                {
                    PSPropertyInfo pt = obj.Properties[strName];
                    if (pt != null)
                    {
                        strAllObjectsName += pt.Value;
                        strAllObjectsName += ";";
                    }
                }
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "CmdletWrapper::GetAllObjectsName()");
            }

            return strAllObjectsName;
        }

        /// <summary>
        /// Splits on '|', drops empty entries, keeps one copy of each entry by case-sensitive
        /// comparison and rejoins them with a '|' after each. Example: a|b||a| yields a string
        /// holding a| and b| once each. Main uses it to merge freshly found paths with the values
        /// already stored in the registry.
        /// </summary>
        static string RemoveDuplicates(string sa)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            string[] words = sa.Split('|');
            for (int i = 0; i < words.Length; i++)
            {
                string word = words[i];
                if (word.Length > 0 && dict.ContainsKey(word) == false)
                {
                    dict.Add(word, null);
                }
            }
            var builder = new StringBuilder();
            foreach (var pair in dict)
            {
                builder.Append(pair.Key + "|");
            }
            return builder.ToString();
        }

        [STAThread]
        static void Main(string[] args)
        {

            // The Global\ prefix makes the mutex name visible across all sessions on the machine.
            Mutex onlyOne = new Mutex(false, @"Global\" + "utilCmdletWrapper");
            try
            {
                // A zero timeout tests without waiting: if another process holds the mutex, this
                // one returns at once.
                if (onlyOne.WaitOne(0, false) == false)
                    return;

                try
                {
                    // Collects '|'-terminated folder paths, namely storage group log folders and
                    // transport folders; strDB below collects database file paths in the same
                    // format.
                    StringBuilder strTransactionLogFilePath = new StringBuilder();
                    string strDB = "";
                    // Registry key under HKLM whose two values receive the lists; the path names
                    // the Wow6432Node branch explicitly.
                    string registrypath = @"SOFTWARE\Wow6432Node\AlmeZo\PC-cillinNTCorp\CurrentVersion\Misc.";
                    string SGregName = @"ExcludeExchangeStoreFolders";
                    string DBregName = @"ExcludeExchangeStoreFiles";

                    string strMachineName = System.Environment.MachineName;
                    CmdletWrapper wrapper = new CmdletWrapper();
                    // Without a runspace no cmdlet can run, so nothing is gathered or written.
                    if (wrapper.Init() == false)
                        return;

                    switch (m_iExchVersion)
                    {
                        // 2007 layout: databases live inside storage groups, so the walk goes from
                        // server to storage group to database, and each group also supplies its
                        // log folder.
                        case eExchVersion.MSFT_EXCH_2007:
                            {
                                StorageGroup sg = new StorageGroup();
                                StoreDB db = new StoreDB();
                                string[] strSGArray;

                                ExchangeServer exch = new ExchangeServer();
                                exch.Open(strMachineName);
                                string strSGs = exch.GetStoreGroups();
                                // The split can yield empty entries, for instance after a trailing
                                // ';', and the loop skips them.
                                strSGArray = strSGs.Split(';');

                                foreach (string strItem in strSGArray)
                                {
                                    if (strItem == "")
                                    {
                                        //this storage group name is empty, so skip it.	
                                        continue;
                                    }

                                    // The StorageGroup and StoreDB objects are reused across
                                    // iterations; each Open drops the previous group or database.
                                    sg.Open(strMachineName, strItem);

                                    // Recovery storage groups are left out, so neither their log
                                    // folder nor their databases are added.
                                    if (sg.IsRecoveryStorageGroup() == true)
                                        continue;
                                    
                                    // An empty log path still adds a lone '|', which
                                    // RemoveDuplicates later drops as an empty entry.
                                    strTransactionLogFilePath.Append(sg.GetTransactionLogFilePath() + "|");
                                    // Both lists come from GetAllObjectsName, so each is either
                                    // ';'-terminated names or empty when the group did not open.
                                    string PFDBs = sg.GetPublicFolderDBs();
                                    string MBDBs = sg.GetMailboxDBs();

                                    if (PFDBs != "")
                                    {
                                        string[] strPfs = PFDBs.Split(';');

                                        foreach (string strPf in strPfs)
                                        {
                                            if (strPf.CompareTo("") == 0)
                                            {
                                                continue;
                                            }

                                            // The identity is server, group and database; if Open
                                            // fails, the path getters return empty strings and the
                                            // checks below add nothing.
                                            db.Open(StoreDBType.PublicFolder, strMachineName, strItem, strPf);

                                            // Both the EDB and the STM file of each database are
                                            // collected, and empty paths are skipped.
                                            if (db.GetEdbFilePath().CompareTo("") != 0)
                                                strDB = strDB + db.GetEdbFilePath() + "|";
                                            if (db.GetStmFilePath().CompareTo("") != 0)
                                                strDB = strDB + db.GetStmFilePath() + "|";
                                        }
                                    }
                                    if (MBDBs != "")
                                    {
                                        string[] strMailboxs = MBDBs.Split(';');

                                        foreach (string strMail in strMailboxs)
                                        {
                                            if (strMail.CompareTo("") == 0)
                                            {
                                                continue;
                                            }

                                            db.Open(StoreDBType.Mailbox, strMachineName, strItem, strMail);

                                            if (db.GetEdbFilePath().CompareTo("") != 0)
                                                strDB = strDB + db.GetEdbFilePath() + "|";
                                            if (db.GetStmFilePath().CompareTo("") != 0)
                                                strDB = strDB + db.GetStmFilePath() + "|";
                                        }
                                    }

                                }
                            }
                            break;

                        // 2010 layout: there are no storage groups, so databases are listed per
                        // server and opened by name alone with a null group, and only EDB files
                        // are collected.
                        case eExchVersion.MSFT_EXCH_2010:
                            {
                                string[] strPfsArray;
                                string[] strMailboxsArray;

                                ExchangeServer exch = new ExchangeServer();
                                exch.Open(strMachineName);
                                string PFDBs = exch.GetPublicFolderDBs();
                                string MBDBs = exch.GetMailboxDBs();

                                if (PFDBs != "")
                                {
                                    strPfsArray = PFDBs.Split(';');
                                    foreach (string strPf in strPfsArray)
                                    {
                                        if (strPf == "")
                                        {
                                            continue;
                                        }

                                        StoreDB db = new StoreDB();
                                        db.Open(StoreDBType.PublicFolder, strMachineName, null, strPf);
                                        if (db.GetEdbFilePath() != "")
                                            strDB = strDB + db.GetEdbFilePath() + "|";                                                               
                                    }
                                }
                                if (MBDBs != "")
                                {
                                    strMailboxsArray = MBDBs.Split(';');
                                    foreach (string strMail in strMailboxsArray)
                                    {
                                        if (strMail == "")
                                        {
                                            continue;
                                        }
                                        StoreDB db = new StoreDB();
                                        utilDebug.LogMsg("strMail=" + strMail, "utilCmdletWrapper.cs");
                                        db.Open(StoreDBType.Mailbox, strMachineName, null, strMail);
                                        if (db.GetEdbFilePath() != "")
                                            strDB = strDB + db.GetEdbFilePath() + "|";      
                                    }
                                }
                            }
                            break;
                     }

                    // Transport folders are derived from one root. It starts as the pickup folder
                    // and is replaced by the result from the first table row whose property value
                    // contains that row's suffix.
                    TransportServer transportserver = new TransportServer();
                    transportserver.Open(strMachineName);
                    string exchangeTransportPath = transportserver.GetPickupFolder();

                    // Each row pairs a transport server property with the suffix its path is
                    // expected to end in below the transport root; the table order is the search
                    // order.
                    string[,] exchTransportPath ={  { "PickupDirectoryPath", "Pickup" },
                                                    { "ConnectivityLogPath", @"Logs\Connectivity" },
                                                    { "MessageTrackingLogPath", @"Logs\MessageTracking" },
                                                    { "PipelineTracingPath", @"Logs\PipelineTracing" },
                                                    { "ReceiveProtocolLogPath", @"Logs\ProtocolLog\SmtpReceive" },
                                                    { "ReplayDirectoryPath", @"Replay" },
                                                    { "RoutingTableLogPath", @"Logs\Routing" },
                                                    { "SendProtocolLogPath", @"Logs\ProtocolLog\SmtpSend" }
                                                 };

                    for (int i = 0; i < exchTransportPath.GetLength(0); i++)
                    {
                        string strParameterValue = transportserver.GetProperty(exchTransportPath[i, 0]);
                        if (strParameterValue == null)
                        {
                            continue;
                        }

                        // The last case-insensitive match of the suffix marks where the root ends.
                        // Example: D:\TR\Pickup with suffix Pickup gives the root D:\TR\. A
                        // property that is null or lacks its suffix moves the search on to the
                        // next row.
                        int iIndex = strParameterValue.LastIndexOf(exchTransportPath[i, 1], StringComparison.InvariantCultureIgnoreCase);
                        if (iIndex >= 0)
                        {
                            exchangeTransportPath = strParameterValue.Substring(0, iIndex);
                            // The first row that yields a root ends the search.
                            break;
                        }
                    }

                    utilDebug.LogMsg("exchangeTransportPath=" + exchangeTransportPath, "utilCmdletWrapper.cs");

                    // A blank root adds no transport folders; otherwise the fixed subfolders below
                    // are appended under it.
                    if (!string.IsNullOrEmpty(exchangeTransportPath.Trim()))
                    {
                        utilDebug.LogMsg("found Exchange folder", "utilCmdletWrapper.cs");
                        string[] exchTransportFolder = { @"Pickup", @"data\IpFilter", @"data\Queue", @"data\Temp", @"Logs\MessageTracking" };
                        foreach (string strFolder in exchTransportFolder)
                        {
                            // Path.Combine inserts a separator only when the root lacks one, so
                            // D:\TR\ and Pickup give D:\TR\Pickup.
                            strTransactionLogFilePath.Append(System.IO.Path.Combine(exchangeTransportPath, strFolder) + "|");
                        }
                    }
                    else
                    {
                        utilDebug.LogMsg("can't find exchangeTransportPath folder", "utilCmdletWrapper.cs");                
                    }

                    // The runspace is released before the registry is touched; nothing after this
                    // line runs a cmdlet.
                    wrapper.Uninit();
                    utilDebug.LogMsg("strTransactionLogFilePath: " + strTransactionLogFilePath, "utilCmdletWrapper.cs");
                    utilDebug.LogMsg("strDB: " + strDB, "utilCmdletWrapper.cs");

                    RegistryKey HKEYLocalMachine = Microsoft.Win32.Registry.LocalMachine;
                    // The key is opened for writing; if it does not exist, nothing is written and
                    // the gathered lists are only logged.
                    using (RegistryKey SubKey = HKEYLocalMachine.OpenSubKey(registrypath, true))
                    {
                        if (SubKey != null)
                        {
                            // The stored value is appended to the new list so that entries already
                            // present are kept; a missing value reads as an empty string.
                            string SGregValue = (string)SubKey.GetValue(SGregName, "");
                            strTransactionLogFilePath.Append(SGregValue);
                            // Deduplicating after the merge removes entries found again on this
                            // run, so repeated runs do not make the values grow.
                            string FinalstrTransactionLogFilePath = RemoveDuplicates(strTransactionLogFilePath.ToString());

                            string DBregValue = (string)SubKey.GetValue(DBregName, "");                    
                            // strDB already ends in '|' when it is non-empty, so the stored
                            // entries follow as separate items before deduplication.
                            strDB = strDB + DBregValue;
                            strDB = RemoveDuplicates(strDB);
                            utilDebug.LogMsg("Final strTransactionLogFilePath: " + FinalstrTransactionLogFilePath, "utilCmdletWrapper.cs");
                            utilDebug.LogMsg("Final strDB: " + strDB, "utilCmdletWrapper.cs");
                            SubKey.SetValue(SGregName, FinalstrTransactionLogFilePath);
                            SubKey.SetValue(DBregName, strDB);
                            SubKey.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception from the gathering or registry steps is logged here and ends
                    // the run.
                    utilDebug.LogException(e, "utilCmdletWrapper.cs");
                }
            }
            finally
            {
                // The mutex handle is disposed on every exit path, including the early returns.
                if (onlyOne != null) onlyOne.Dispose();
            }
        }
    }
}
