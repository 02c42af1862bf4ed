/*
 * Runs the program's assembly under mono as a separate process and judges it only by what it
 * leaves under the Misc key. That is a folder list and a file list, both pipe-separated, with a
 * pipe after every entry. Run rebuilds that state each time: it writes the organization with this
 * machine as its Exchange server and clears the key. Whether the program sees 2007 or 2010 follows
 * from the v14 key that Org.Write sets or removes.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace AlmeZo.SMEX.Utilities.Tests
{
    /// <summary>
    /// utilCmdletWrapper.exe run as a child process under Mono, against the test's organization
    /// and registry.
    /// </summary>
    public class ProgramTests
    {
        const string Folders = "ExcludeExchangeStoreFolders";
        const string Files = "ExcludeExchangeStoreFiles";
        /// <summary>
        /// The five folders expected under a transport root of T, in the order the program writes
        /// them, each already ending in a pipe so expectations can be concatenated.
        /// </summary>
        const string TransportFolders = @"T\Pickup|T\data\IpFilter|T\data\Queue|T\data\Temp|T\Logs\MessageTracking|";

        /// <summary>
        /// Runs the program with the key holding the given folders value (null: no key), and
        /// returns the key's two values afterwards.
        /// </summary>
        static string[] Run(bool b2010, string strObjects, string strOldFolders)
        {
            // Org is touched first, so its static constructor has set the registry path and
            // organization file variables before Registry is used; the child inherits them through
            // the start info's copied environment.
            Org.Write(b2010, "<ExchangeServer Identity='HOST' Name='HOST'/>" + strObjects);
            Registry.LocalMachine.DeleteSubKeyTree(Org.MiscKey, false);
            if (strOldFolders != null)
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Org.MiscKey))
                    key.SetValue(Folders, strOldFolders);
            }

            // UseShellExecute must be false for output to be redirected; the quotes keep a path
            // with spaces as one argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + new System.Uri(typeof(CmdletWrapper).Assembly.CodeBase).LocalPath + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process program = Process.Start(start))
            {
                // Draining output before waiting keeps the child from blocking on a full pipe.
                program.StandardOutput.ReadToEnd();
                program.WaitForExit();
            }

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Org.MiscKey))
                return key == null ? null : new[] { (string)key.GetValue(Folders), (string)key.GetValue(Files) };
        }

        [Fact]
        public void Exchange2007_MergesLogFoldersStoreFilesAndTransportFolders()
        {
            // Traced: L1, already in the old value, appears once, ahead of the transport folders;
            // the recovery group's LR and R.edb are left out; on 2007 the stm file follows its
            // edb.
            string[] values = Run(false,
                @"<StorageGroup Identity='HOST\SG1' Name='SG1' Server='HOST' LogFolderPath='L1' RecoveryOnly='False'/>
                  <StorageGroup Identity='HOST\RSG' Name='RSG' Server='HOST' LogFolderPath='LR' RecoveryOnly='True'/>
                  <MailboxDatabase Identity='HOST\SG1\DB1' Name='DB1' StorageGroup='HOST\SG1' EdbFilePath='DB1.edb' StmFilePath='DB1.stm'/>
                  <MailboxDatabase Identity='HOST\RSG\DBR' Name='DBR' StorageGroup='HOST\RSG' EdbFilePath='R.edb'/>
                  <PublicFolderDatabase Identity='HOST\SG1\PF1' Name='PF1' StorageGroup='HOST\SG1' EdbFilePath='PF1.edb'/>
                  <TransportServer Identity='HOST' PickupDirectoryPath='T\Pickup'/>", @"Old|L1|");

            Assert.Equal(@"L1|" + TransportFolders + "Old|", values[0]);
            Assert.Equal("PF1.edb|DB1.edb|DB1.stm|", values[1]);
        }

        [Fact]
        public void Exchange2010_MergesDatabaseFilesWithoutStmAndTransportFolders()
        {
            string[] values = Run(true,
                @"<MailboxDatabase Identity='DB1' Name='DB1' Server='HOST' EdbFilePath='DB1.edb' StmFilePath='DB1.stm'/>
                  <PublicFolderDatabase Identity='PF1' Name='PF1' Server='HOST' EdbFilePath='PF1.edb'/>
                  <TransportServer Identity='HOST' PickupDirectoryPath='T\Pickup'/>", "Old|");

            Assert.Equal(TransportFolders + "Old|", values[0]);
            Assert.Equal("PF1.edb|DB1.edb|", values[1]);
        }

        /// <summary>
        /// The root is cut from the first property that holds its suffix, at its last occurrence
        /// and ignoring case; else the pickup folder itself is the root; with no transport server,
        /// no transport folder.
        /// </summary>
        [Theory]
        [InlineData(@"PickupDirectoryPath='P\Other' ConnectivityLogPath='A\Logs\Connectivity\B\logs\connectivity' RoutingTableLogPath='C\Logs\Routing'", @"A\Logs\Connectivity\B\Pickup|")]
        [InlineData(@"PickupDirectoryPath='P'", "P/Pickup|")]
        [InlineData(null, "")]
        public void TransportFolders_ComeFromTheFirstPropertyWithItsSuffix(string strTransport, string strFirstFolder)
        {
            string strServer = strTransport == null ? "" : "<TransportServer Identity='HOST' " + strTransport + "/>";
            string[] values = Run(true, strServer, "");

            // Row one: ConnectivityLogPath is the first to hold its suffix, cut at the lowercase
            // last occurrence, giving root A\Logs\Connectivity\B. Row two has no such property, so
            // P itself is the root, and the slash becomes this platform's separator.
            Assert.StartsWith(strFirstFolder.Replace('/', Path.DirectorySeparatorChar), values[0]);
            // With an empty old value every pipe comes from the program: five for the transport
            // folders, none without a transport server.
            Assert.Equal(strTransport == null ? 0 : 5, values[0].Split('|').Length - 1);
        }

        [Fact]
        public void NoKey_NothingWritten()
        {
            // A null old value leaves no key, and the program does not create one, so Run returns
            // null.
            Assert.Null(Run(true, "<TransportServer Identity='HOST' PickupDirectoryPath='T\\Pickup'/>", null));
        }
    }
}
