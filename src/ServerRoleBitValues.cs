using System;

namespace AlmeZo.SMEX.Utilities
{
	[System.Runtime.InteropServices.Guid("1a42e749-a592-3451-bfa9-0bf934b08a55")]
	[FlagsAttribute]
	public enum ServerRoleBitValues
	{
		NoRole						= 0,
		GatewayServer				= 1,
		BridgeheadServer			= 2,
		MailboxServer				= 4,
		ClientAccessServer			= 8,
		UnifiedMessagingServer		= 16,
		ProvisionedServer			= 32,
		/// <summary>
		/// The six role bits OR'd together: 1+2+4+8+16+32 = 63; update this when a role is added.
		/// </summary>
		AllRoles					=63
	}
}
