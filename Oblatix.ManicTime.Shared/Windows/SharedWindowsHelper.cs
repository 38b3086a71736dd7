/*
 * Returns the NetBIOS domain name of a Windows machine through NetGetJoinInformation, falling back
 * to the machine name when the call fails or the machine is not joined to a domain.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Shared.Windows;

[SupportedOSPlatform("windows")]
public static class SharedWindowsHelper
{
	/// <summary>
	/// The NETSETUP_JOIN_STATUS value reported for a machine joined to a domain.
	/// </summary>
	private const int NetSetupDomainName = 3;

	public static string GetMachineNetBiosDomain()
	{
		if (NetGetJoinInformation(null, out var buffer, out var status) != 0)
		{
			return Environment.MachineName;
		}
		try
		{
			return status == NetSetupDomainName ? Marshal.PtrToStringUni(buffer) : Environment.MachineName;
		}
		finally
		{
			// Once the call succeeded the buffer is freed, whether or not the name was used.
			NetApiBufferFree(buffer);
		}
	}

	[DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
	private static extern int NetGetJoinInformation(string server, out IntPtr nameBuffer, out int bufferType);

	[DllImport("netapi32.dll")]
	private static extern int NetApiBufferFree(IntPtr buffer);
}
