/*
 * Selects a database kind: Mailbox is 0, PublicFolder is 1.
 */
using System;

namespace AlmeZo.SMEX.Utilities
{
	[System.Runtime.InteropServices.Guid("9c94c6a6-bdac-39bd-a643-e17997bca944")]
	public enum StoreDBType
	{
		Mailbox,
		PublicFolder,
	}
}
