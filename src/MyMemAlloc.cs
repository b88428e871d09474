/*
 * Imports LocalAlloc and LocalFree from coredll.dll along with their flag constants; SoundPlayer
 * uses them with LMEM_FIXED to hold each wave header and its sample buffer in one native block.
 */
using System;
using System.Runtime.InteropServices;

namespace SoundPPCLibray
{
	/// <summary>
	/// Spare memory allocation dll functions that doesn't have support in C#.
	/// </summary>
	public class MyMemAlloc
	{
		//uFlags
		public const uint LMEM_FIXED		= 0x0000;
		public const uint LMEM_MOVEABLE		= 0x0002;
		public const uint LMEM_NOCOMPACT	= 0x0010;
		public const uint LMEM_NODISCARD	= 0x0020;
		public const uint LMEM_ZEROINIT		= 0x0040;
		public const uint LMEM_MODIFY		= 0x0080;
		public const uint LMEM_DISCARDABLE	= 0x0F00;
		public const uint LMEM_VALID_FLAGS	= 0x0F72;
		public const uint LMEM_INVALID_HANDLE	= 0x8000;
		/// <summary>
		/// Combined flags: LHND is 0x0002 | 0x0040 = 0x0042, and LPTR is 0x0000 | 0x0040 = 0x0040,
		/// which gives zero-filled fixed memory.
		/// </summary>
		public const uint LHND				= (LMEM_MOVEABLE | LMEM_ZEROINIT);
		public const uint LPTR				= (LMEM_FIXED | LMEM_ZEROINIT);
		public const uint NONZEROLHND		= (LMEM_MOVEABLE);
		public const uint NONZEROLPTR		= (LMEM_FIXED);

		[DllImport("coredll.dll")]
		public extern static IntPtr LocalAlloc(uint uFlags, int uBytes);
		[DllImport("coredll.dll")]
		public extern static IntPtr LocalFree(IntPtr hMem);
	}
}
