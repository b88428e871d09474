using System;
using System.Runtime.InteropServices;

namespace SoundPPCLibray
{
	/// <summary>
	/// Wrapers for native waveXXXX functions in Windows CE coredll.dll library.
	/// </summary>
	public abstract class MyWaveOut
	{
		/// <summary>
		/// Possible MMSYSERR return codes.
		/// </summary>
		public enum myMMSYSERR
		{
			NOERROR = 0,
			ERROR = 1,
			BADDEVICEID = 2,
			NOTENABLED = 3,
			ALLOCATED = 4,
			INVALHANDLE = 5,
			NODRIVER = 6,
			NOMEM = 7,
			NOTSUPPORTED = 8,
			BADERRNUM = 9,
			INVALFLAG = 10,
			INVALPARAM = 11,
			HANDLEBUSY = 12,
			INVALIDALIAS = 13,
			BADDB = 14,
			KEYNOTFOUND = 15,
			READERROR = 16,
			WRITEERROR = 17,
			DELETEERROR = 18,
			VALNOTFOUND = 19,
			NODRIVERCB = 20,
			LASTERROR = 20,
			WAVERR_BADFORMAT = (WAVERR_BASE + 0),
			WAVERR_STILLPLAYING = (WAVERR_BASE + 1),
			WAVERR_UNPREPARED = (WAVERR_BASE + 2),
			WAVERR_SYNC = (WAVERR_BASE + 3),
			WAVERR_LASTERROR = (WAVERR_BASE + 3),
		};

		public const uint WAVE_MAPPER = 0xffffffff;
		public const uint CALLBACK_WINDOW = 0x00010000;
		public const int MM_WOM_OPEN = 0x3BB;
		public const int MM_WOM_CLOSE = 0x3BC;
		public const int MM_WOM_DONE = 0x3BD;
		public const uint WAVE_FORMAT_PCM = 1;
		/// <summary>
		/// Byte offsets inside a canonical 44-byte WAV header. Audio data starts at WF_OFFSET_DATA.
		/// </summary>
		public const int WF_OFFSET_FORMATTAG = 20;
		public const int WF_OFFSET_CHANNELS = 22;
		public const int WF_OFFSET_SAMPLESPERSEC = 24;
		public const int WF_OFFSET_AVGBYTESPERSEC = 28;
		public const int WF_OFFSET_BLOCKALIGN = 32;
		public const int WF_OFFSET_BITSPERSAMPLE = 34;
		public const int WF_OFFSET_DATA = 44;
		/// <summary>
		/// The driver sets this flag when a buffer finishes. MixBuffer clears it before writing the
		/// header again.
		/// </summary>
		public const int WHDR_DONE = 0x00000001;
		public const int WHDR_PREPARED = 0x00000002;
		public const int WHDR_BEGINLOOP = 0x00000004; // loop start block
		public const int WHDR_ENDLOOP = 0x00000008;   // loop end block
		public const int WHDR_INQUEUE = 0x00000010;   // reserved

		/// <summary>
		/// Wave-specific error codes start at 32, above the general MMSYSERR range.
		/// </summary>
		private const int WAVERR_BASE = 32;
		private const int MMSYSERR_BASE = 0;

		/// <summary>
		/// Wave format struct for native Windows CE waveOut functions.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class MyWAVEFORMATEX
		{
			public ushort wFormatTag;       /* format type */
			public ushort nChannels;             /* number of channels (i.e. mono, stereo, etc.) */
			public uint  nSamplesPerSec;    /* sample rate */
			public uint  nAvgBytesPerSec;   /* for buffer estimation */
			public ushort nBlockAlign;           /* block size of data */
			public ushort wBitsPerSample;    /* number of bits per sample of mono data */
		}
	
		/// <summary>
		/// Wave header struct for native Windows CE waveOut functions.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class MyWAVEHDR
		{
			/// <summary>
			/// On 32-bit CE these eight 4-byte fields make the 32-byte header that AllocWaveHdr
			/// writes by hand.
			/// </summary>
			public IntPtr lpData;               // pointer to locked data buffer
			public uint  dwBufferLength;     // length of data buffer
			public uint  dwBytesRecorded;    // used for input only
			public uint  dwUser;             // for client's use
			public uint  dwFlags;            // assorted flags (see defines)
			public uint  dwLoops;            // loop control counter
			public IntPtr lpNext;               // PWAVEHDR, reserved for driver
			public uint  reserved;           // reserved for driver
		}
		/// <summary>
		/// Sent as cbwh to every wave call. It must equal the 32 bytes laid out in AllocWaveHdr.
		/// </summary>
		public static uint SizeofWAVEHDR = (uint)Marshal.SizeOf(typeof(MyWAVEHDR));

		/// <summary>
		/// Native Windows CE dll waveOutOpen function.
		/// </summary>
		[DllImport("coredll.dll")]
		public extern static myMMSYSERR waveOutOpen(ref IntPtr phwi, uint uDeviceID, MyWAVEFORMATEX pwfx, IntPtr dwCallback, uint dwInstance, uint fdwOpen);
		
		/// <summary>
		/// Native Windows CE dll waveOutPrepareHeader function.
		/// </summary>
		[DllImport("coredll.dll")]
		public extern static myMMSYSERR waveOutPrepareHeader(IntPtr hwo, IntPtr pwh, uint cbwh);
		
		/// <summary>
		/// Native Windows CE dll waveOutWrite function.
		/// </summary>
		[DllImport("coredll.dll")]
		public extern static myMMSYSERR waveOutWrite(IntPtr hwo, IntPtr pwh, uint cbwh);
		
		/// <summary>
		/// Native Windows CE dll waveOutUnprepareHeader function.
		/// </summary>
		[DllImport("coredll.dll")]
		public extern static myMMSYSERR waveOutUnprepareHeader(IntPtr hwo, IntPtr pwh, uint cbwh);
		
		/// <summary>
		/// Native Windows CE dll waveOutClose function.
		/// </summary>
		[DllImport("coredll.dll")]
		public extern static myMMSYSERR waveOutClose(IntPtr hwo);

		/// <summary>
		/// Native Windows CE dll waveOutReset function.
		/// </summary>
		[DllImport("coredll.dll")]
		public extern static myMMSYSERR waveOutReset(IntPtr hwo);
	}
}
