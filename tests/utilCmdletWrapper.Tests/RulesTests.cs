/*
 * Checks rules that cut across the wrapper classes. Names keep special characters through both
 * escape paths, and Init and Uninit share one counted runspace and version. Unknown identities,
 * failed actions and calls before Init give false, empty or null rather than throwing. Most tests
 * open the runspace through Session, whose Dispose brings the shared count back; the counting test
 * calls Init and Uninit itself and ends with as many of each.
 */
using Xunit;

namespace AlmeZo.SMEX.Utilities.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Quotes, $ (here naming a variable that SetupActionImp sets), backticks and typographic
        /// quotes reach Exchange as they are, through PSArgument.Escape and CmdletWrapper.EscapeArgument.
        /// </summary>
        [Fact]
        public void Names_ReachExchangeIntactThroughBothEscapers()
        {
            const string Name = "a\"b$ConfirmPreference`c\u201Cd\u201De\u201Ef";
            // The storage group's identity is EX01 plus the name, which Open with server and name
            // must find; the database links to it by that same identity.
            using (Session session = Session.SetupAction(false,
                @"<StorageGroup Identity='EX01\" + Name + "' Name='" + Name + @"'/><MailboxDatabase Name='DB1' StorageGroup='EX01\" + Name + "'/>"))
            {
                // The install and the StorageGroup lookup below take separate paths, so a name
                // that survives both has crossed each escaper.
                Assert.True(session.Setup.InstallTransportAgent(Name, "Factory", "Agent.dll"));
                Assert.NotNull(Org.Find("TransportAgent", Name));

                StorageGroup sg = new StorageGroup();
                Assert.True(sg.Open("EX01", Name));
                // Database names come back each followed by a semicolon.
                Assert.Equal("DB1;", sg.GetMailboxDBs());
            }
        }

        /// <summary>
        /// The runspace lives until the last Uninit, and the version is read by the first Init only.
        /// </summary>
        [Fact]
        public void InitAndUninit_AreReferenceCounted()
        {
            Org.Write(false, "<ExchangeServer Identity='EX01'/>");
            CmdletWrapper first = new CmdletWrapper();
            CmdletWrapper second = new CmdletWrapper();
            Assert.True(first.Init());
            // The v14 key now says 2010, but the second Init only raises the count, so the version
            // stays 2007.
            Org.Write(true, "<ExchangeServer Identity='EX01'/>");
            Assert.True(second.Init());
            Assert.Equal(CmdletWrapper.eExchVersion.MSFT_EXCH_2007, CmdletWrapper.m_iExchVersion);

            first.Uninit();
            // After one of two Uninit calls the runspace is still open, so Open succeeds; the
            // second closes it and Open fails.
            Assert.True(new ExchangeServer().Open("EX01"));
            second.Uninit();
            Assert.False(new ExchangeServer().Open("EX01"));

            // From a count of zero Init starts over and re-reads the version, now 2010; the
            // closing Uninit leaves the count at zero for later tests.
            Assert.True(first.Init());
            Assert.Equal(CmdletWrapper.eExchVersion.MSFT_EXCH_2010, CmdletWrapper.m_iExchVersion);
            first.Uninit();
        }

        [Fact]
        public void UnknownIdentities_GiveFalseEmptyOrNull()
        {
            using (Session.Wrapper(false, "<ExchangeServer Identity='EX01'/>"))
            {
                ExchangeServer exch = new ExchangeServer();
                Assert.False(exch.Open("EX09"));
                Assert.Equal(ServerRoleBitValues.NoRole, exch.GetServerRole());
                Assert.Equal("", exch.GetStoreGroups());

                StorageGroup sg = new StorageGroup();
                Assert.False(sg.Open("EX01", "None"));
                Assert.False(sg.IsRecoveryStorageGroup());
                Assert.Equal("", sg.GetMailboxDBs());

                StoreDB db = new StoreDB();
                Assert.False(db.Open(StoreDBType.Mailbox, "EX01", "None", "None"));
                Assert.Equal("", db.GetEdbFilePath());
                // An unopened database reports Dismounting.
                Assert.Equal(StoreDBStatus.Dismounting, db.GetStatus());

                Queue queue = new Queue();
                Assert.False(queue.Open("None"));
                Assert.Equal(0, queue.GetMessageCount());

                TransportServer transport = new TransportServer();
                Assert.False(transport.Open("EX09"));
                Assert.Equal("", transport.GetPickupFolder());
                // A property read from an unopened transport server is null, whereas
                // GetPickupFolder gives an empty string.
                Assert.Null(transport.GetProperty("PickupDirectoryPath"));
            }
        }

        [Fact]
        public void SetupActions_FailOnUnknownIdentitiesAndTwiceInstalledAgents()
        {
            using (Session session = Session.SetupAction(false, ""))
            {
                SetupActionImp setup = session.Setup;
                Assert.False(setup.EnableTransportAgent("None"));
                Assert.True(setup.InstallTransportAgent("Agent", "Factory", "Agent.dll"));
                // A second install under the same name fails, and an empty name fails without
                // writing any agent.
                Assert.False(setup.InstallTransportAgent("Agent", "Factory", "Agent.dll"));
                Assert.False(setup.InstallTransportAgent("", "Factory", "Agent.dll"));
                Assert.Null(Org.Find("TransportAgent", ""));
                Assert.False(setup.DeleteEUQMailbox("None"));
                Assert.False(setup.CreateEUQMailboxEx("EUQ", "contoso.com", "Users", "EX09"));
                string strDatabase;
                // On failure the out value is left null.
                Assert.False(setup.GetFirstMailboxDatabaseEx("EX09", out strDatabase));
                Assert.Null(strDatabase);
                Assert.Equal("", setup.GetNonRPCEncryptionRequiredClientAccessServer());
                Assert.Equal("", setup.GetClusterType("Get-MailboxServer -Identity EX09", "ClusteredStorageType"));
                Assert.False(setup.AddPermissionToEUQMailbox("EUQ", "SYSTEM"));
                Assert.False(setup.ExecutePSCommand("Unknown-Command"));
            }
            // The 2010 session has no EUQ mailbox either; the call fails there too and writes no
            // permission.
            using (Session session = Session.SetupAction(true, ""))
            {
                Assert.False(session.Setup.AddPermissionToEUQMailbox("EUQ", "SYSTEM"));
                Assert.Null(Org.Find("MailboxPermission", "EUQ"));
            }
        }

        [Fact]
        public void CallsBeforeInit_GiveFalseEmptyOrNull()
        {
            // No Init here: the objects exist in the file, yet the calls give empty or false
            // because no runspace is open.
            Org.Write(false, "<ExchangeServer Identity='EX01' Name='EX01'/><TransportServer Identity='EX01'/>");
            ExchangeServer exch = new ExchangeServer();
            Assert.Equal("", exch.GetAllServer());
            Assert.False(exch.Open("EX01"));
            Assert.False(new TransportServer().Open("EX01"));
        }
    }
}
