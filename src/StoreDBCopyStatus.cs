/*
 * Lists copy states; by default numbering Mounted is 0, Healthy 1, Others 2.
 */
using System;

namespace AlmeZo.SMEX.Utilities
{
	[System.Runtime.InteropServices.Guid("E3BEC1FB-AC09-499d-BD27-D9AC74227720")]
	public enum StoreDBCopyStatus
	{
		Mounted,
		Healthy,
		Others
	}
}
