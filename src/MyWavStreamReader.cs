/*
 * Checks a WAV stream's header when constructed, then serves its sample bytes by offset for the
 * mixer. CheckWavHeader reads the RIFF, fmt and data headers in order from the stream start and
 * records the data length and where the samples begin. If the check fails, the constructor closes
 * the stream and throws. Size and Read rely on those two recorded values, and after Dispose closes
 * the stream, Read returns false.
 */
using System;
using System.IO;

namespace SoundPPCLibray
{
	/// <summary>
	/// Sound sample reader for wav files. Provide methods to support sound mixers.
	/// </summary>
	public class MyWavStreamReader : MySoundReader
	{
		private Stream myStream;
		private int myDataLen;
		private int mDataOffset;

		public MyWavStreamReader(Stream stream)
		{
			myStream = stream;
			myDataLen = 0;
			if (!CheckWavHeader())
			{
				Dispose();
				throw new ArgumentOutOfRangeException("Stream is not a WAV PCM mono 8 bit 11.025 kHz");
			}
		}

		public bool CheckWavHeader()
		{
			if (myStream == null)
			{
				return false;
			}

			// WF_OFFSET_DATA is 44, the total bytes read below: 12 for the RIFF header, 24 for fmt
			// with its 16-byte body, and 8 for the data header.
			if (myStream.Length < MyWaveOut.WF_OFFSET_DATA)
			{
				return false;
			}

			myStream.Seek(0, SeekOrigin.Begin);
			uint RIFFId = ReadUint();
			uint Len = ReadUint();
			if (RIFFId != 0x46464952)
			{
				return false;
			}
			// Len counts the bytes after its own 8-byte RIFF header, so it may not exceed the rest
			// of the stream.
			if (Len > myStream.Length - 8)
			{
				return false;
			}

			uint waveId = ReadUint();
			uint fmtId = ReadUint();
			uint FmtLen = ReadUint();
			if (waveId != 0x45564157)
			{
				return false;
			}
			if (fmtId != 0x20746D66)
			{
				return false;
			}
			if (FmtLen != 16)
			{
				return false;
			}

			MyWaveOut.MyWAVEFORMATEX AudioFormat = new MyWaveOut.MyWAVEFORMATEX();
			AudioFormat.wFormatTag = ReadUshort();
			AudioFormat.nChannels = ReadUshort();
			AudioFormat.nSamplesPerSec = ReadUint();
			AudioFormat.nAvgBytesPerSec = ReadUint();
			AudioFormat.nBlockAlign = ReadUshort();
			AudioFormat.wBitsPerSample = ReadUshort();

			// Only 8-bit mono PCM at 11025 Hz passes: block align must be 1*(8/8)=1 and the
			// average bytes per second must be 11025*1=11025.
			if (AudioFormat.wFormatTag != MyWaveOut.WAVE_FORMAT_PCM ||
				AudioFormat.nChannels != 1 ||
				AudioFormat.nSamplesPerSec != 11025 ||
				AudioFormat.wBitsPerSample != 8 ||
				AudioFormat.nBlockAlign != (AudioFormat.nChannels*(AudioFormat.wBitsPerSample/8)) ||
				AudioFormat.nAvgBytesPerSec != (AudioFormat.nSamplesPerSec*AudioFormat.nBlockAlign))
			{
				return false;
			}

			uint DataId = ReadUint();
			if (DataId != 0x61746164)
			{
				return false;
			}
			myDataLen = (int)ReadUint();
			mDataOffset = (int)myStream.Position;

			return (myDataLen > 0);
		}

		public int Size()
		{
			return myDataLen;
		}

		public bool Read(byte[] destination, int byte_offset, int byte_size)
		{
			if (myStream != null)
			{
				int bytesRead = 0;
				try
				{
					// byte_offset is relative to the sample data, so an offset of 2048 reads from
					// stream position 44+2048=2092 into the start of destination; a short read or
					// an exception returns false.
					myStream.Seek(byte_offset + mDataOffset, SeekOrigin.Begin);
					bytesRead = myStream.Read(destination, 0, byte_size);
				}
				catch(Exception)
				{
				}
				return (bytesRead == byte_size);
			}
			return false;
		}

		public void Dispose()
		{
			if (myStream != null)
			{
				myStream.Close();
			}
			myStream = null;
		}
		
		private uint ReadUint() 
		{
			if (myStream == null)
			{
				return 0;
			}
			uint r0 = (uint)myStream.ReadByte();
			uint r1 = (uint)myStream.ReadByte();
			uint r2 = (uint)myStream.ReadByte();
			uint r3 = (uint)myStream.ReadByte();
			return (r0 | (r1 << 8) | (r2 << 16) | (r3 << 24));
		}
	
		private ushort ReadUshort() 
		{
			if (myStream == null)
			{
				return 0;
			}
			
			ushort r0 = (ushort)myStream.ReadByte();
			ushort r1 = (ushort)myStream.ReadByte();
			return (ushort)(r0 | (r1 << 8));
		}
	}
}
