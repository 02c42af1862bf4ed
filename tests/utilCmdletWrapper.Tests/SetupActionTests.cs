/*
 * Each test opens a SetupActionImp session on a freshly written organization and runs setup
 * actions. It then reads back through Org.Find what they wrote, so a true return alone does not
 * pass. One test runs the same objects under both versions, since the v14 key that Session writes
 * changes the database name GetFirstMailboxDatabaseEx gives. Each session's Dispose runs the
 * finaliser so the shared runspace count is back before the next one opens.
 */
using System.Net;
using Xunit;

namespace AlmeZo.SMEX.Utilities.Tests
{
    /// <summary>
    /// SetupActionImp's actions, each seen in the organization file afterwards.
    /// </summary>
    public class SetupActionTests
    {
        [Fact]
        public void TransportAgent_InstallEnablePriorityDisableUninstall()
        {
            using (Session session = Session.SetupAction(false, ""))
            {
                SetupActionImp setup = session.Setup;
                // The actions run in lifecycle order against one agent, each checked on the
                // attribute it changes; Enabled and Priority come back as strings.
                Assert.True(setup.InstallTransportAgent("Agent", "Agent.Factory", @"C:\Agent.dll"));
                Assert.Equal(@"C:\Agent.dll", (string)Org.Find("TransportAgent", "Agent").Attribute("AssemblyPath"));
                Assert.True(setup.EnableTransportAgent("Agent"));
                Assert.Equal("True", (string)Org.Find("TransportAgent", "Agent").Attribute("Enabled"));
                Assert.True(setup.SetTransportAgentPriority("Agent", 3));
                Assert.Equal("3", (string)Org.Find("TransportAgent", "Agent").Attribute("Priority"));
                Assert.True(setup.DisableTransportAgent("Agent"));
                Assert.Equal("False", (string)Org.Find("TransportAgent", "Agent").Attribute("Enabled"));
                Assert.True(setup.UninstallTransportAgent("Agent"));
                Assert.Null(Org.Find("TransportAgent", "Agent"));
            }
        }

        [Fact]
        public void EUQMailbox_CreatedForANewAndAnExistingUser_ThenDeleted()
        {
            // One database for new mailboxes, and a user who exists before any mailbox is made.
            using (Session session = Session.SetupAction(false,
                @"<MailboxDatabase Identity='HOST\SG1\DB1' Name='DB1' Server='HOST' StorageGroup='HOST\SG1'/><User Identity='Known' Name='Known'/>"))
            {
                SetupActionImp setup = session.Setup;
                // For an unknown name a user is created with principal name name@domain and a
                // mailbox marked as a room.
                Assert.True(setup.CreateEUQMailbox("EUQ_New", "contoso.com", "Users"));
                Assert.Equal("EUQ_New@contoso.com", (string)Org.Find("User", "EUQ_New").Attribute("UserPrincipalName"));
                Assert.Equal("True", (string)Org.Find("Mailbox", "EUQ_New").Attribute("Room"));
                // An existing user gets a mailbox without the call failing on the user already
                // being there.
                Assert.True(setup.CreateEUQMailbox("Known", "contoso.com", "Users"));
                Assert.NotNull(Org.Find("Mailbox", "Known"));

                // Deleting removes both the mailbox and the user the first call created.
                Assert.True(setup.DeleteEUQMailbox("EUQ_New"));
                Assert.Null(Org.Find("Mailbox", "EUQ_New"));
                Assert.Null(Org.Find("User", "EUQ_New"));
            }
        }

        [Fact]
        public void EUQMailboxEx_On2010_TurnsOffRpcEncryptionAndGivesSystemFullAccess()
        {
            using (Session session = Session.SetupAction(true,
                "<MailboxDatabase Identity='DB1' Name='DB1' Server='EX01'/><RpcClientAccess Identity='EX01' Server='EX01' EncryptionRequired='True'/>"))
            {
                // On 2010 the mailbox lands on the database of the given server, that server's RPC
                // encryption is turned off, and SYSTEM gets a permission on the mailbox.
                Assert.True(session.Setup.CreateEUQMailboxEx("EUQ_EX01", "contoso.com", "Users", "EX01"));
                Assert.Equal("DB1", (string)Org.Find("Mailbox", "EUQ_EX01").Attribute("Database"));
                Assert.Equal("False", (string)Org.Find("RpcClientAccess", "EX01").Attribute("EncryptionRequired"));
                Assert.Equal("SYSTEM", (string)Org.Find("MailboxPermission", "EUQ_EX01").Attribute("User"));
            }
        }

        [Fact]
        public void AdminPrivilegeAndFirstMailboxDatabase()
        {
            // The two administrators differ only by role: OrgAdmin counts as admin privilege,
            // ViewOnlyAdmin does not.
            const string Objects = "<ExchangeAdministrator Identity='Admin' Role='OrgAdmin'/><ExchangeAdministrator Identity='Viewer' Role='ViewOnlyAdmin'/>" +
                "<MailboxDatabase Identity='EX01\\SG1\\DB1' Name='DB1' Server='EX01' StorageGroup='EX01\\SG1'/>";
            string strDatabase;
            using (Session session = Session.SetupAction(false, Objects))
            {
                Assert.True(session.Setup.IsAccountHasExchangeAdminPrivilege("Admin"));
                Assert.False(session.Setup.IsAccountHasExchangeAdminPrivilege("Viewer"));
                Assert.True(session.Setup.GetFirstMailboxDatabaseEx("EX01", out strDatabase));
                // On 2007 the first database is given by its full identity, server and storage
                // group included.
                Assert.Equal(@"EX01\SG1\DB1", strDatabase);
            }
            using (Session session = Session.SetupAction(true, Objects))
            {
                Assert.True(session.Setup.GetFirstMailboxDatabaseEx("EX01", out strDatabase));
                // The same objects on 2010 give the bare Name instead.
                Assert.Equal("DB1", strDatabase);
            }
        }

        [Fact]
        public void ClusterTypeCommandsImpersonationAndPermission()
        {
            using (Session session = Session.SetupAction(true, "<MailboxServer Identity='EX01' ClusteredStorageType='NonShared'/><Mailbox Identity='EUQ_EX01'/>"))
            {
                SetupActionImp setup = session.Setup;
                // GetClusterType runs the given command and returns the named property's value as
                // a string.
                Assert.Equal("NonShared", setup.GetClusterType("Get-MailboxServer -Identity EX01", "ClusteredStorageType"));
                // ExecutePSCommand runs a whole command line; its effect shows up in the file.
                Assert.True(setup.ExecutePSCommand("Set-MailboxServer -Identity EX01 -ClusteredStorageType:Shared"));
                Assert.Equal("Shared", (string)Org.Find("MailboxServer", "EX01").Attribute("ClusteredStorageType"));

                Assert.True(setup.AddImpersonatePrivilegeForExchangeServerGroup());
                // Adding creates a role assignment named SmexImpersonate for the Exchange Servers
                // group; removing deletes that same assignment.
                Assert.Equal("Exchange Servers", (string)Org.Find("ManagementRoleAssignment", "SmexImpersonate").Attribute("SecurityGroup"));
                Assert.True(setup.RemoveImpersonatePrivilegeForExchangeServerGroup());
                Assert.Null(Org.Find("ManagementRoleAssignment", "SmexImpersonate"));

                Assert.True(setup.AddPermissionToEUQMailbox("EUQ_EX01", "Reporter"));
                // The named user is given FullAccess.
                Assert.Equal("FullAccess", (string)Org.Find("MailboxPermission", "EUQ_EX01").Attribute("AccessRights"));
            }
        }

        [Fact]
        public void NonRPCEncryptionRequiredClientAccessServer_IsFoundFromTheEUQMailboxAndTurnedOff()
        {
            // The lookup starts from the EUQ mailbox named after this machine's DNS host name, so
            // the mailbox identity must be built the same way.
            string strMailbox = "EUQ_" + Dns.GetHostName();
            using (Session session = Session.SetupAction(true,
                "<Mailbox Identity='" + strMailbox + "' Database='DB1'/><MailboxDatabase Identity='DB1' RpcClientAccessServer='CAS1'/>" +
                "<RpcClientAccess Identity='CAS1' Server='CAS1' EncryptionRequired='True'/>"))
            {
                // Traced: mailbox to database DB1, DB1 to its RPC client access server CAS1, whose
                // encryption is then turned off and whose name is returned.
                Assert.Equal("CAS1", session.Setup.GetNonRPCEncryptionRequiredClientAccessServer());
                Assert.Equal("False", (string)Org.Find("RpcClientAccess", "CAS1").Attribute("EncryptionRequired"));
            }
        }
    }
}
