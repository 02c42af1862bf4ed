using System;

namespace AlmeZo.SMEX.Utilities
{
	/// <summary>
	/// Keep this Guid and the member order so existing COM callers still bind.
	/// </summary>
	[System.Runtime.InteropServices.Guid("0a44957b-cf5e-3fc2-8caa-015dfcda3299")]
	public interface ITransportServer
	{
		bool Open(string strServerName);
		string GetName();
		string GetPickupFolder();
	}
}
