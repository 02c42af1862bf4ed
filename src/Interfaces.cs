using System;
using System.Runtime.InteropServices;

namespace AlmeZo.SMEX.Utilities
{
    /// <summary>
    /// Server role of the exchange server 
    /// Each type represents a unique role, and a exchange server can play more than one role simultaneously.
    /// So use bit operator to set or clear the role
    /// Use a bitflag to isolate the corresponding role.
    /// </summary>
    [FlagsAttribute]
    public enum ServerRoleBitValues
    {
        /// <summary>
        /// Zero, so this flag is always present in any value and cannot be tested with a bitwise
        /// AND.
        /// </summary>
        FrontendTransportServer =   0x000,
        BridgeheadServer =          0x001,
        UnifiedMessagingServer =    0x002,
        GatewayServer =             0x004,
        ClientAccessServer =        0x008,
        MailboxServer =             0x010,
        /// <summary>
        /// Its bit lies outside the role bits filled in by GetServerRole.
        /// </summary>
        DCStatusCheckerMask =       0x080,
        /// <summary>
        /// Has its own bit, so a value can in principle carry NoRole together with real roles;
        /// GetServerRole starts from NoRole and never clears it.
        /// </summary>
        NoRole =                    0x100,
        OtherRoleServer =           0x200,
        ProvisionedServer =         0x400,

        // Alias names
        EdgeServer              = GatewayServer,
        HubTransportServer      = BridgeheadServer,
        MassiveCluster          = UnifiedMessagingServer
    }

    /// <summary>
    /// IExchangeServer interface which represents a exchange server
    /// It should use the get-exchangeserver cmdlet
    /// </summary>
    [Guid("c1120594-8355-338f-a28b-888170281798")]
    public interface IExchangeServer
    {
        /// <summary>
        /// Get the all exchange servers of this machine
        /// </summary>
        /// <returns>The name(string) of all exchange servers of this computer</returns>
        string GetAllServer();

        /// <summary>
        /// Open the specified exchange server
        /// </summary>
        /// <param name="strExServerName">The name of the exchange server</param>
        /// <returns>True if succeed. </returns>
        bool Open(string strExServerName);

        /// <summary>
        /// Get the name of the specified exchange server
        /// </summary>
        /// <returns>The name of the specified exchange server</returns>
        string GetName();

        /// <summary>
        /// Get the server role of the specified exchange server
        /// </summary>
        /// <returns>The role of the specified exchange server, see the typedef of ServerRoleBitValues</returns>
        ServerRoleBitValues GetServerRole();

        /// <summary>
        /// Get the store group of the specified exchange server
        /// </summary>
        /// <returns>The storage groups of the specified exchange server, if any. The format is: storagegroup1;storagegroup2;</returns>
        string GetStoreGroups();

        /// <summary>
        /// Get the mailbox databases of the specified exchange server
        /// </summary>
        /// <returns>The mailbox databases of the server, if any. The format is: mailboxdatabase1;mailboxdatabase2;</returns>
        string GetMailboxDBs();

        /// <summary>
        /// Get the public folder databases of the specified exchange server
        /// </summary>
        /// <returns>The public folder databases of the server, if any. The format is: publicfolderdatabase1;publicfolderdatabase2;</returns>
        string GetPublicFolderDBs();

        /// <summary>
        /// Get the queue identifiers of the specified exchange server
        /// </summary>
        /// <returns>The queue identifiers of the specified exchange server,if any. The format is: identifier1;identifier2;</returns>
        string GetQueues();

        /// <summary>
        /// Get the queue identifiers of the specified exchange server that has more messages of the specified value
        /// </summary>
        /// <returns>The queue identifiers of the specified exchange server,if any. The format is: identifier1;identifier2;</returns>
        string GetQueuesByGTCount(int count);
    }

    /// <summary>
    /// ITransportServer interface which represents a transportserver interface
    /// It should use the get-transportserver cmdlet
    /// </summary>
    public interface ITransportServer
    {
        bool Open(string strServerName);
        string GetName();
        string GetPickupFolder();

        /// <summary>
        /// Returns null when the value cannot be read.
        /// </summary>
        string GetProperty(string propertyName);
    }

    /// <summary>
    /// IQueue interface which represents a exchange queue
    /// It should use the get-queue cmdlet
    /// </summary>
    [Guid("eb667a62-d6bf-375c-be5e-0429d0c6310e")]
    public interface IQueue
    {
        /// <summary>
        /// To open the specified queue
        /// </summary>
        /// <param name="strIdentity">The identifier of the queue</param>
        /// <returns>true/false if this queue exists or not</returns>
        bool Open(string strIdentity);

        /// <summary>
        /// Get the identifier
        /// </summary>
        /// <returns>The identifier of the queue</returns>
        string GetIdentity();

        /// <summary>
        /// Get the message count of this queue
        /// </summary>
        /// <returns>the message count of this queue</returns>
        int GetMessageCount();
    }

    /// <summary>
    /// ICmdletWrapper interface
    /// </summary>
    [Guid("00b6f2d5-8f03-3cd5-8835-23386fb8a25f")]
    public interface ICmdletWrapper
    {
        /// <summary>
        /// Setup the environment for running cmdlet
        /// </summary>
        /// <returns>true if succeed, otherwise false</returns>
        bool Init();

        /// <summary>
        /// Destroy the environment for cmdlet wrapper
        /// </summary>
        void Uninit();
    }

}
