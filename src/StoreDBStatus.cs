/*
 * Lists two database states, each under two names: Online shares 0 with Mounting and Offline
 * shares 1 with Dismounting, so code cannot tell the paired names apart.
 */
using System;

namespace AlmeZo.SMEX.Utilities
{
	[System.Runtime.InteropServices.Guid("1dc18649-15e1-390a-bbcb-ad14f8186c2d")]
	public enum StoreDBStatus
	{
		Mounting,	
		Dismounting,

		Online = Mounting ,
		Offline = Dismounting
	}
}
