/*
 * Checks the Exchange wrappers against small organizations given as XML. Each test opens a session
 * with that XML and builds a wrapper. It then opens an object by server and name, or by GUID, and
 * compares the strings, enums and numbers that the getters return with the attributes in the XML.
 * Lists come back as names, each followed by ';'. An Open that finds nothing returns false, and
 * the getters then give empty or default values rather than those of the object opened before.
 */
using Xunit;

namespace AlmeZo.SMEX.Utilities.Tests
{
    /// <summary>
    /// The wrappers of one server's objects, after CmdletWrapper.Init, as a COM client uses them.
    /// </summary>
    public class ExchangeTests
    {
        /// <summary>
        /// Two servers, with storage groups, databases and queues split between them. Each list
        /// test can then show that only objects of the opened server, EX01, come back, while SG2
        /// and EX02\1 are left out. Identities nest as server\group\database, and queues as
        /// server\name.
        /// </summary>
        const string Server2007 =
            @"<ExchangeServer Identity='EX01' Name='EX01' IsMailboxServer='True' IsHubTransportServer='True' IsEdgeServer='False'/>
              <ExchangeServer Identity='EX02' Name='EX02'/>
              <StorageGroup Identity='EX01\SG1' Name='SG1' Server='EX01' LogFolderPath='L1' RecoveryOnly='False'/>
              <StorageGroup Identity='EX01\RSG' Name='RSG' Server='EX01' RecoveryOnly='True'/>
              <StorageGroup Identity='EX02\SG2' Name='SG2' Server='EX02'/>
              <MailboxDatabase Identity='EX01\SG1\DB1' Name='DB1' Guid='g1' Server='EX01' ServerName='EX01' StorageGroup='EX01\SG1' StorageGroupName='SG1' EdbFilePath='DB1.edb' StmFilePath='DB1.stm' Mounted='True'/>
              <PublicFolderDatabase Identity='EX01\SG1\PF1' Name='PF1' Server='EX01' StorageGroup='EX01\SG1' Mounted='False'/>
              <Queue Identity='EX01\Submission' Server='EX01' MessageCount='0'/>
              <Queue Identity='EX01\3' Server='EX01' MessageCount='7'/>
              <Queue Identity='EX02\1' Server='EX02' MessageCount='9'/>
              <TransportServer Identity='EX01' PickupDirectoryPath='T\Pickup' ReplayDirectoryPath='T\Replay'/>";

        [Fact]
        public void ExchangeServer_ListsTheServersAndTheObjectsOfTheOneOpened()
        {
            using (Session.Wrapper(false, Server2007))
            {
                ExchangeServer exch = new ExchangeServer();
                // Both servers are listed in document order, EX02 included, though it has no role
                // attributes.
                Assert.Equal("EX01;EX02;", exch.GetAllServer());
                Assert.True(exch.Open("EX01"));
                // EX01 has IsMailboxServer and IsHubTransportServer True, so the expected role
                // holds the MailboxServer and BridgeheadServer bits. IsEdgeServer False adds
                // nothing.
                Assert.Equal(ServerRoleBitValues.NoRole | ServerRoleBitValues.MailboxServer | ServerRoleBitValues.BridgeheadServer, exch.GetServerRole());
                // RSG is listed even though it is a recovery group; SG2 is left out because its
                // Server is EX02.
                Assert.Equal("SG1;RSG;", exch.GetStoreGroups());
                Assert.Equal("DB1;", exch.GetMailboxDBs());
                Assert.Equal("PF1;", exch.GetPublicFolderDBs());
                Assert.Equal(@"EX01\Submission;EX01\3;", exch.GetQueues());
                // Only EX01\3 has more than 5 messages (7). Submission has 0, and EX02\1, with 9,
                // is on the other server.
                Assert.Equal(@"EX01\3;", exch.GetQueuesByGTCount(5));
                // A server missing from the organization makes Open return false and resets the
                // role to NoRole, so the role of EX01 does not linger.
                Assert.False(exch.Open("EX09"));
                Assert.Equal(ServerRoleBitValues.NoRole, exch.GetServerRole());
            }
        }

        [Fact]
        public void StorageGroupAndStoreDB_GiveTheirPathsAndStatus()
        {
            using (Session.Wrapper(false, Server2007))
            {
                StorageGroup sg = new StorageGroup();
                Assert.True(sg.Open("EX01", "SG1"));
                // RecoveryOnly False on SG1 gives false, and RSG's True gives true below.
                Assert.False(sg.IsRecoveryStorageGroup());
                Assert.Equal("L1", sg.GetTransactionLogFilePath());
                Assert.Equal("DB1;", sg.GetMailboxDBs());
                Assert.Equal("PF1;", sg.GetPublicFolderDBs());
                Assert.True(sg.Open("EX01", "RSG"));
                Assert.True(sg.IsRecoveryStorageGroup());
                // A failed Open also resets the recovery flag, so the true from RSG does not carry
                // over.
                Assert.False(sg.Open("EX01", "SG9"));
                Assert.False(sg.IsRecoveryStorageGroup());

                StoreDB db = new StoreDB();
                Assert.True(db.Open(StoreDBType.Mailbox, "EX01", "SG1", "DB1"));
                Assert.Equal("DB1.edb", db.GetEdbFilePath());
                Assert.Equal("DB1.stm", db.GetStmFilePath());
                // Mounted='True' is expected to give Mounting, and PF1's Mounted='False' gives
                // Dismounting below. The copy status comes out Mounted, though this organization
                // has no MailboxDatabaseCopyStatus object.
                Assert.Equal(StoreDBStatus.Mounting, db.GetStatus());
                Assert.Equal(StoreDBCopyStatus.Mounted, db.GetCopyStatus());
                Assert.False(db.Open(StoreDBType.Mailbox, "EX01", "SG1", "DB9"));
                // After DB9 is not found, the path getters give an empty string, not DB1's path.
                Assert.Equal("", db.GetEdbFilePath());
                Assert.True(db.Open(StoreDBType.PublicFolder, "EX01", "SG1", "PF1"));
                Assert.Equal(StoreDBStatus.Dismounting, db.GetStatus());

                StoreDB byGuid = new StoreDB();
                // The database is found by its Guid attribute alone, with no server or storage
                // group given.
                Assert.True(byGuid.OpenByGUID(StoreDBType.Mailbox, "g1"));
                Assert.Equal("DB1", byGuid.GetName());
                Assert.Equal("g1", byGuid.GetGUID());
                Assert.False(byGuid.OpenByGUID(StoreDBType.Mailbox, "g9"));
                Assert.Equal("", byGuid.GetName());
            }
        }

        [Fact]
        public void StoreDB_CopyStatusOn2010()
        {
            // With the first argument true, copy status is read from MailboxDatabaseCopyStatus
            // objects named database\server. These databases have no Server attribute, and Open is
            // given a null storage group.
            using (Session.Wrapper(true,
                @"<MailboxDatabase Identity='DA' Name='DA'/><MailboxDatabase Identity='DB' Name='DB'/><MailboxDatabase Identity='DC' Name='DC'/>
                  <MailboxDatabaseCopyStatus Identity='DA\EX01' Status='Mounted'/>
                  <MailboxDatabaseCopyStatus Identity='DB\EX01' Status='Healthy'/>
                  <MailboxDatabaseCopyStatus Identity='DC\EX01' Status='Failed'/>"))
            {
                // Mounted and Healthy map to their own values. Any other status, Failed here, maps
                // to Others.
                StoreDBCopyStatus[] expected = { StoreDBCopyStatus.Mounted, StoreDBCopyStatus.Healthy, StoreDBCopyStatus.Others };
                string[] names = { "DA", "DB", "DC" };
                for (int i = 0; i < names.Length; i++)
                {
                    StoreDB db = new StoreDB();
                    Assert.True(db.Open(StoreDBType.Mailbox, "EX01", null, names[i]));
                    Assert.Equal(expected[i], db.GetCopyStatus());
                }
            }
        }

        [Fact]
        public void QueueAndTransportServer_GiveTheirProperties()
        {
            using (Session.Wrapper(false, Server2007))
            {
                Queue queue = new Queue();
                Assert.True(queue.Open(@"EX01\3"));
                Assert.Equal(7, queue.GetMessageCount());
                Assert.False(queue.Open(@"EX01\9"));
                // A queue that is not found gives a message count of 0, not the 7 of EX01\3.
                Assert.Equal(0, queue.GetMessageCount());

                TransportServer transport = new TransportServer();
                Assert.True(transport.Open("EX01"));
                Assert.Equal(@"T\Pickup", transport.GetPickupFolder());
                Assert.Equal(@"T\Replay", transport.GetProperty("ReplayDirectoryPath"));
                // A property that the transport server lacks gives null rather than an empty
                // string.
                Assert.Null(transport.GetProperty("ConnectivityLogPath"));
            }
        }
    }
}
