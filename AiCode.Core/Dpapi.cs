/*
 * Encrypts and decrypts byte arrays through the Windows DPAPI in crypt32, tied to the current user
 * account. Protect and Unprotect both go through Run, which copies the input into unmanaged
 * memory, calls the native function, copies the result back into a managed array and frees both
 * buffers.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace AiCode.Core;

/// <summary>Шифрование секретов под текущего пользователя Windows (DPAPI).</summary>
public static class Dpapi
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct DataBlob
	{
		public int cbData;
		public IntPtr pbData;
	}

	[DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern bool CryptProtectData(ref DataBlob dataIn, string? description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, ref DataBlob dataOut);

	[DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern bool CryptUnprotectData(ref DataBlob dataIn, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, ref DataBlob dataOut);

	[DllImport("kernel32.dll")]
	private static extern IntPtr LocalFree(IntPtr mem);

	/// <summary>
	/// Forbids any UI prompt, so the call fails instead of showing a dialog.
	/// </summary>
	const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

	public static byte[] Protect(byte[] data) => Run(data, true);
	public static byte[] Unprotect(byte[] data) => Run(data, false);

	private static byte[] Run(byte[] data, bool protect)
	{
		// At least one byte is allocated so an empty array still gets a usable pointer, while
		// cbData stays 0.
		var inp = new DataBlob { cbData = data.Length, pbData = Marshal.AllocHGlobal(Math.Max(data.Length, 1)) };
		var outp = new DataBlob();
		try
		{
			Marshal.Copy(data, 0, inp.pbData, data.Length);
			bool ok = protect
				? CryptProtectData(ref inp, "aicode", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref outp)
				: CryptUnprotectData(ref inp, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref outp);
			// SetLastError on the imports is what makes the native error code readable here.
			if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
			var result = new byte[outp.cbData];
			Marshal.Copy(outp.pbData, result, 0, outp.cbData);
			return result;
		}
		finally
		{
			Marshal.FreeHGlobal(inp.pbData);
			// The output buffer is allocated by the native call and is released with LocalFree; it
			// stays zero if no output was produced.
			if (outp.pbData != IntPtr.Zero) LocalFree(outp.pbData);
		}
	}
}
