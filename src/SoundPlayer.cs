using System;
using System.Windows.Forms;
using System.Threading;
using System.Collections;
using Microsoft.WindowsCE.Forms;

namespace SoundPPCLibray
{
	/// <summary>
	/// Utility class for playing wav sounds on the Windows CE platform.
	/// The sounds can be played multiple times mixed with each other.
	/// </summary>
	public class SoundPlayer : ISound
	{
		/// <summary>
		/// Each mix pass reads at most this many source bytes per sound. That is 2048 mono 8-bit
		/// samples, about 186 ms at 11025 Hz.
		/// </summary>
		private const int myReadBufferSize = 2048;
		/// <summary>
		/// Number of wave headers kept in rotation between the mixer and the device. More headers
		/// give more queued audio and more latency.
		/// </summary>
		private const int myNbWaveHdr = 5;

		private MyWaveOutMsgWindow myWceMessageWindow = null;
		private IntPtr myWaveOutHandle = (IntPtr)0;
		/// <summary>
		/// Output bytes per source sample, from 1 to 8. Each 8-bit source byte is written this many
		/// times to widen it to the device format.
		/// </summary>
		private int mySampleSize = 0;
		/// <summary>
		/// Byte size of each header's data buffer, myReadBufferSize * mySampleSize. For example,
		/// 2048 * 4 = 8192.
		/// </summary>
		private int myWaveBufferSize = 0;

		private ArrayList myPlayingSounds = null;

		private Thread myMixerThread = null;
		private byte[] myMixerBuffer = null;
		private AutoResetEvent myMixerEvent = null;
		private bool myMixerQuit = false;
		/// <summary>
		/// Holds headers that are prepared and not queued on the device. The mixer dequeues from it
		/// and the buffer-done callback puts headers back. All access must lock SyncRoot because
		/// two threads use it.
		/// </summary>
		private Queue myWaveHdrFreeQueue = null;
		
		/// <summary>
		/// Turns off the eneing of new sounds.
		/// </summary>
		private bool _Mute;
		public bool Mute
		{
			get { return _Mute; }
			set { this._Mute = value; }
		}
		

		/// <summary>
		/// Create a sound player.
		/// </summary>
		public SoundPlayer()
		{
			mySampleSize = 0;
			myWaveOutHandle = IntPtr.Zero;
			myMixerQuit = false;
			myPlayingSounds = new ArrayList();
			myWaveHdrFreeQueue = new Queue();
			myMixerEvent = new AutoResetEvent(false);

			myWceMessageWindow = new MyWaveOutMsgWindow();
			myWceMessageWindow.SetBufferDoneCallback(new MyWaveOutMsgWindow.Callback(WaveOutBufferDone));

			OpenDevice();
			if (myWaveOutHandle != (IntPtr)0)
			{
				StartMixerThread();
			}
			else
			{
				// No device could be opened, so the object stays usable but silent. HasSoundHandle
				// then reports false.
				Dispose();
			}
		}

		/// <summary>
		/// Query if there is a sound handle. That is a device capable of playing sounds.
		/// </summary>
		public bool HasSoundHandle
		{
			get {
				return (myWaveOutHandle != (IntPtr)0); 
			}
		}
		
		/// <summary>
		/// Dispose the sound player. Releas all sounds and all runtime resources.
		/// </summary>
		public void Dispose()
		{
			// Resetting first returns every queued header to the application, so the headers can
			// be unprepared and freed later.
			StopPlayback();
			StopMixerThread();
			if (myWceMessageWindow != null)
			{
				myWceMessageWindow.Dispose();
				myWceMessageWindow = null;
			}
			if (myMixerEvent != null)
			{
				myMixerEvent.Close();
				myMixerEvent = null;
			}
			// The device is closed last because FreeWaveHdr, called from StopMixerThread, still
			// needs the open handle to unprepare headers.
			CloseDevice();
		}
		
		/// <summary>
		/// Create a new MyWavStreamReader sound data buffer.
		/// </summary>
		public object CreateSoundBuffer(System.IO.Stream stream)
		{
			return new MyWavStreamReader(stream);
		}

		/// <summary>
		/// Unload a sound buffer.
		/// </summary>
		public void DisposeSoundBuffer(object sound)
		{
			if (sound != null)
			{
				if (sound is IDisposable)
				{
					((IDisposable)sound).Dispose();
				}
			}
		}

		/// <summary>
		/// Start playing a sound.
		/// </summary>
		/// <param name="sound">Sound object to play.</param>
		/// <returns>True if the sound would be played.</returns>
		public bool Play(MySound sound)
		{
			return Play(sound, true);
		}

		/// <summary>
		/// Start playing a sound.
		/// </summary>
		/// <param name="sound">Sound object to play.</param>
		/// <param name="restart">If the sound is already playing restart it true else just let it continue play..</param>
		/// <returns>True if the sound would be played.</returns>
		public bool Play(MySound sound, bool restart)
		{
			// Sound muted or no sound object -> nothing to do.
			if (sound == null || _Mute)
				return false;

			// No sound data -> nothing to do.
			if (sound.SoundData == null)
				return false;

			// Get sound reader object.
			MySoundReader reader = sound.SoundData as MySoundReader;

			// If the sound is already playing either restart playback or just continue play
			// normally.
			if (IsPlaying(reader))
			{
				// Restarting rewinds the sound to its first sample, under the lock the mixer takes.
				// A sound that is stopped and not yet removed by the mixer starts again the same way.
				lock (myPlayingSounds.SyncRoot)
				{
					foreach (MySoundData soundData in myPlayingSounds)
					{
						if (soundData.myReader == reader && (restart || soundData.myStop))
						{
							soundData.Rewind();
							soundData.myStop = false;
						}
					}
				}
				return true;
			}

			// Add the sound to the mixer and start playing.
			AddSound(reader, sound.IsAutoRepeat);

			return true;
		}

		/// <summary>
		/// Stop playback of a sound.
		/// </summary>
		/// <param name="sound">Sound to stop.</param>
		/// <returns>True if the sound was stopped.</returns>
		public bool Stop(MySound sound)
		{
			// No sound -> nothing to do.
			if (sound == null)
				return false;

			// No sound data -> nothing to do.
			if (sound.SoundData == null)
				return false;

			// Get the sound reader.
			MySoundReader reader = sound.SoundData as MySoundReader;

			// Stop playback.
			StopSound(reader);

			return true;
		}

		/// <summary>
		/// Wait application until a sound has stopped.
		/// </summary>
		/// <param name="sound">Sound to wait stopping.</param>
		/// <returns>True if the sound was stopped.</returns>
		public bool Wait(MySound sound)
		{
			// No sound -> nothing to do.
			if (sound == null)
				return false;

			// No sound hanle -> nothing to do.
			if (sound.SoundData == null)
				return false;

			// Get the sound reader.
			MySoundReader reader = sound.SoundData as MySoundReader;

			// Wait for the sound to stop.
			WaitSound(reader);

			return true;
		}

		
		private void OpenDevice()
		{
			// Must match the 11025 Hz that MyWavStreamReader accepts, because samples are copied
			// without resampling.
			const int SampleRate = 11025;

			CloseDevice();

			// Try different sample modes.
			for (int i = 1; i <= 2; i++)
			{
				for (int j = 1; j <= 1; j++)
				{
					for (int k = 1; k <= 4; k *= 2)
					{
						mySampleSize = i * j * k;
						myWaveBufferSize = myReadBufferSize * mySampleSize;
						// The return value is passed through as-is, so only a non-zero handle
						// stops the search.
						myWaveOutHandle = OpenWaveOutDevice((i == 2), k * SampleRate, j * 8);
						if (myWaveOutHandle != (IntPtr)0)
						{
							return;
						}
					}
				}
			}
		}

		private void StopPlayback()
		{
			if (myWaveOutHandle != (IntPtr)0)
			{
				MyWaveOut.waveOutReset(myWaveOutHandle);
			}
		}

		private void CloseDevice()
		{
			if (myWaveOutHandle != (IntPtr)0)
			{
				MyWaveOut.waveOutClose(myWaveOutHandle);
				myWaveOutHandle = (IntPtr)0;
			}
		}

		private IntPtr OpenWaveOutDevice(bool stereo, int samplesPerSec, int bitPerSample)
		{
			IntPtr waveOutHandle = (IntPtr)0;
			try
			{
				ushort numChannels = (ushort)(stereo ? 2 : 1);
				ushort sampleSize = (ushort)(numChannels * bitPerSample / 8);
				uint avgBytesPerSec = (uint)(samplesPerSec * sampleSize);
				
				MyWaveOut.MyWAVEFORMATEX waveFormat = new MyWaveOut.MyWAVEFORMATEX();
				waveFormat.wFormatTag = (ushort)MyWaveOut.WAVE_FORMAT_PCM;
				waveFormat.nChannels = numChannels;
				waveFormat.nSamplesPerSec = (uint)samplesPerSec;
				waveFormat.nAvgBytesPerSec = avgBytesPerSec;
				waveFormat.nBlockAlign = sampleSize;
				waveFormat.wBitsPerSample = (ushort)bitPerSample;

				MyWaveOut.myMMSYSERR result = MyWaveOut.waveOutOpen(
					ref waveOutHandle, 
					MyWaveOut.WAVE_MAPPER,
					waveFormat,
					myWceMessageWindow.Hwnd,
					0,
					MyWaveOut.CALLBACK_WINDOW);

				if (result != MyWaveOut.myMMSYSERR.NOERROR)
				{
					return (IntPtr)0;
				}
			}
			catch (Exception)
			{
			}
			return waveOutHandle;
		}

		private bool IsPlaying(MySoundReader reader)
		{
			lock (myPlayingSounds.SyncRoot)
			{
				foreach (MySoundData soundData in myPlayingSounds)
				{
					if (soundData.myReader == reader)
					{
						return true;
					}
				}
			}
			return false;
		}

		private void AddSound(MySoundReader reader, bool repeat)
		{
			lock (myPlayingSounds.SyncRoot)
			{
				foreach (MySoundData soundData in myPlayingSounds)
				{
					if (soundData.myReader == reader)
					{
						return;
					}
				}
				MySoundData newSoundData = new MySoundData(reader);
				newSoundData.mRepeat = repeat;
				myPlayingSounds.Add(newSoundData);
				if (myMixerEvent != null)
				{
					myMixerEvent.Set();
				}
			}
		}

		private void StopSound(MySoundReader reader)
		{
			lock (myPlayingSounds.SyncRoot)
			{
				// Only the first match is marked stopped. The mixer loop removes it later under
				// the same lock.
				for (int i = myPlayingSounds.Count - 1; i >= 0; i--)
				{
					MySoundData soundData = myPlayingSounds[i] as MySoundData;
					if (soundData.myReader == reader)
					{
						soundData.Stop();
						return;
					}
				}
			}
		}

		private void WaitSound(MySoundReader reader)
		{
			while (IsPlaying(reader))
			{
				// Keeps the UI thread pumping, so window messages, including the device's
				// buffer-done messages, are still handled while waiting.
				Application.DoEvents();
				Thread.Sleep(250);
			}
		}

		private void StartMixerThread()
		{
			// Allocation stops at the first failure, so fewer than myNbWaveHdr headers may
			// circulate.
			while (myWaveHdrFreeQueue.Count < myNbWaveHdr)
			{
				IntPtr newWaveHdr = AllocWaveHdr();
				if (newWaveHdr == (IntPtr)0)
				{
					break;
				}
				myWaveHdrFreeQueue.Enqueue(newWaveHdr);
			}

			if (myMixerThread == null)
			{
				myMixerQuit = false;
				myMixerEvent.Reset();
				myMixerThread = new Thread(new ThreadStart(this.MixerLoop));
				myMixerThread.Start();
			}
		}
		private void StopMixerThread()
		{
			if (myMixerThread != null)
			{
				myMixerQuit = true;
				myMixerEvent.Set();
				// Waits at most 8 * 250 ms = 2 s for the mixer to see the quit flag and clear
				// myMixerThread. The reference is then dropped whether or not the thread has
				// exited.
				for (int i = 0; i < 8; i++)
				{
					Thread.Sleep(250);
					if (myMixerThread == null)
						break;
				}
				myMixerThread = null;
			}
			// Handles the buffer-done messages that the reset posted, so the headers it returned
			// are back in the free queue before the window is disposed.
			Application.DoEvents();
			if (myWaveHdrFreeQueue != null)
			{
				while (myWaveHdrFreeQueue.Count > 0)
				{
					FreeWaveHdr((IntPtr)myWaveHdrFreeQueue.Dequeue());
				}
			}
		}

		private IntPtr AllocWaveHdr()
		{
			// Allocates one block: the 32-byte header, with the data buffer immediately after it.
			// lpData points past the header.
			IntPtr pointer = MyMemAlloc.LocalAlloc(MyMemAlloc.LMEM_FIXED, 32 + myWaveBufferSize);
			unsafe
			{
				// Writes the header fields in MyWAVEHDR order: lpData, dwBufferLength, then zeroed
				// recorded, user, flags, loops, next and reserved.
				uint *pword = (uint *)pointer.ToPointer();
				*pword++ = (uint)pointer.ToInt32() + MyWaveOut.SizeofWAVEHDR;
				*pword++ = (uint)myWaveBufferSize;
				*pword++ = 0;
				*pword++ = 0;
				*pword++ = 0;
				*pword++ = 0;
				*pword++ = 0;
				*pword++ = 0;
			}
			// Preparing needs myWaveOutHandle, so headers are allocated only after the device is
			// open.
			MyWaveOut.waveOutPrepareHeader(myWaveOutHandle, pointer, MyWaveOut.SizeofWAVEHDR);
			return pointer;
		}
		
		private void FreeWaveHdr(IntPtr hdr)
		{
			if (hdr != (IntPtr)0)
			{
				MyWaveOut.waveOutUnprepareHeader(myWaveOutHandle, hdr, MyWaveOut.SizeofWAVEHDR);
				MyMemAlloc.LocalFree(hdr);
			}
		}

		private void MixerLoop()
		{
			// Allocate a mixing buffer.
			myMixerBuffer = new byte[myReadBufferSize];

			// Wait for a sound or message
			for (; myMixerEvent != null && myMixerEvent.WaitOne(); )
			{
				// myMixerQuit is checked after each wake. StopMixerThread sets the flag before
				// signalling.
				if (myMixerQuit)
				{
					break;
				}
				bool playing = false;
				lock (myPlayingSounds.SyncRoot)
				{
					// Stop and cleanup sounds.
					for (int index = myPlayingSounds.Count - 1; index >= 0; index--)
					{
						MySoundData soundData = myPlayingSounds[index] as MySoundData;
						if (soundData.myStop)
						{
							// Stopped sounds are removed only here, on the mixer thread. StopSound
							// just marks them.
							myPlayingSounds.RemoveAt(index);
							continue;
						}
						if (soundData.IsPlaying)
						{
							playing = true;
							// The loop stops at the first sound still playing. Entries at lower
							// indices are not checked on this pass, so stopped sounds there are
							// removed on a later pass.
							break;
						}
					}
				}

				if (playing)
				{
					IntPtr queueWaveHdr = IntPtr.Zero;
					lock (myWaveHdrFreeQueue.SyncRoot)
					{
						if (myWaveHdrFreeQueue.Count > 0)
						{
							queueWaveHdr = (IntPtr)myWaveHdrFreeQueue.Dequeue();
						}
					}
					if (queueWaveHdr != (IntPtr)0)
					{
						if (MixBuffer(queueWaveHdr))
						{
							MyWaveOut.waveOutWrite(myWaveOutHandle, queueWaveHdr, MyWaveOut.SizeofWAVEHDR);
						}
						else
						{
							lock (myWaveHdrFreeQueue.SyncRoot)
							{
								// A mix that produced no data returns the header unused.
								myWaveHdrFreeQueue.Enqueue(queueWaveHdr);
							}
						}
						// Signals itself so the loop keeps filling free headers without waiting
						// for the device.
						myMixerEvent.Set();
					}
				}
			}
			myMixerThread = null;
			myMixerBuffer = null;
		}

		/// <summary>
		/// Called on the message window's thread, so it only hands the header back and wakes the
		/// mixer.
		/// </summary>
		private void WaveOutBufferDone(IntPtr waveHdr)
		{
			// Store the data retreived from the device in the queue. Let the mixer loop
			// consume it.
			lock (myWaveHdrFreeQueue.SyncRoot)
			{
				myWaveHdrFreeQueue.Enqueue(waveHdr);
			}
			if (myMixerEvent != null)
			{
				myMixerEvent.Set();
			}
		}

		private bool MixBuffer(IntPtr waveHdr)
		{
			int readbytes = 0;
			// Clear the buffer before mixering.
			unsafe
			{
				int* pint = (int *)waveHdr.ToPointer();
				uint* pDWord = (uint *)(*pint);
				// 0x80 is silence for unsigned 8-bit PCM, so the buffer starts as silence, not as
				// zero.
				int DWordCount = myWaveBufferSize >> 2;
				while (DWordCount-- > 0)
				{
					*pDWord++ = 0x80808080;
				}
			}
			
			// Mix the sound buffers.
			lock (myPlayingSounds.SyncRoot)
			{
				// The first sound to be mixed is copied straight in. Every later sound is added to
				// what is already there.
				bool needClear = true;
				for (int index = myPlayingSounds.Count - 1; index >= 0; index--)
				{
					MySoundData soundData = myPlayingSounds[index] as MySoundData;
					if (soundData.IsPlaying)
					{
						int readSize = soundData.mySize - soundData.myOffset;
						if (readSize > myReadBufferSize)
							readSize = myReadBufferSize;

						if (soundData.myReader.Read(myMixerBuffer, soundData.myOffset, readSize))
						{
							unsafe
							{
								fixed (byte* fixedMixerBuffer = myMixerBuffer)
								{
									int* pint = (int *)waveHdr.ToPointer();
									byte *pByteDest = (byte *)(*pint);
									
									// For 1 byte per sample, the first sound is copied as DWORDs,
									// then any trailing readSize % 4 bytes are copied singly.
									if (mySampleSize == 1 && needClear == true)
									{
										if (readSize > readbytes)
										{
											readbytes = readSize;
										}
										int DWordCount = readSize >> 2;
										uint *pDWordDest = (uint *)pByteDest;
										uint *pDWordSource = (uint *)fixedMixerBuffer;
										while (DWordCount > 0)
										{
											*pDWordDest++ = *pDWordSource++;
											DWordCount--;
										}
										pByteDest = (byte *)pDWordDest;
										byte *pByteSource = (byte *)pDWordSource;
										DWordCount = readSize % 4;
										while (DWordCount > 0)
										{
											*pByteDest++ = *pByteSource++;
											DWordCount--;
										}
									}
									else
									{
										// Store amount of bytes read.
										int tmp_readbytes = readSize * mySampleSize;
										if (tmp_readbytes > readbytes)
										{
											readbytes = tmp_readbytes;
										}
										
										byte *pByteSource = fixedMixerBuffer;
										int count = readSize;
										if (needClear)
										{
											while (count > 0)
											{ 
												byte aByte = *pByteSource++;
												for (int i = mySampleSize;  i > 0; i--)
												{
													*pByteDest++ = aByte;
												}
												count--;
											}
										}
										else
										{
											while (count > 0)
											{ 
												byte byte1 = *pByteDest;
												byte byte2 = *pByteSource++;
												// Adds two unsigned samples around the 0x80
												// midpoint, then clamps to 0..255. For example, 200
												// + 200 - 128 = 272, which is clamped to 255.
												int tmpbyte = byte1 + byte2 - 128;
												if (tmpbyte < 0)
												{
													tmpbyte = 0;
												}
												else if (tmpbyte > 0xFF)
												{
													tmpbyte = 0xFF;
												}
												for (int i = mySampleSize;  i > 0; i--)
												{
													*pByteDest++ = (byte)tmpbyte;
												}
												count--;
											}
										}
									}
								}
							}
							soundData.myOffset += readSize;
							needClear = false;
						}
						else
						{
							// A reader that can no longer read, such as a disposed one, ends the
							// sound.
							soundData.Stop();
						}
					}

					if (soundData.myOffset >= soundData.mySize)
					{
						if (soundData.mRepeat)
						{
							soundData.myOffset = 0;
						}
						else
						{
							myPlayingSounds.RemoveAt(index);
						}
					}
				}
			}

			unsafe
			{
				if (readbytes > 0)
				{
					int *pint = (int *)waveHdr.ToPointer();
					// Offset 4 is dwBufferLength and offset 16 is dwFlags. Only the filled part is
					// played, and WHDR_DONE is cleared before the header is written.
					int *pbufferLength = pint + 1;
					*pbufferLength = readbytes;
					int *pflags = pint + 4;
					*pflags = *pflags & ~MyWaveOut.WHDR_DONE;
				}
				return (readbytes > 0);
			}
		}

		/// <summary>
		/// Internal storage class for miing sounds.
		/// </summary>
		protected class MySoundData
		{
			public MySoundReader myReader;
			public int myOffset;
			public int mySize;

			/// <summary>
			/// Sound restart played automaticly.
			/// </summary>
			public bool mRepeat;

			/// <summary>
			/// Sound should stop playing.
			/// </summary>
			public bool myStop;

			/// <summary>
			/// Initialize a mixed sound date with a reader.
			/// </summary>
			/// <param name="reader">Reader to use.</param>
			public MySoundData(MySoundReader reader)
			{
				myReader = reader;
				mySize = reader.Size();
				myStop = false;
				myOffset = 0;
			}

			/// <summary>
			/// Query if the sund is playing.
			/// </summary>
			public bool IsPlaying
			{
				get
				{
					return (myReader != null && !myStop && mySize > 0);
				}
			}

			/// <summary>
			/// Reset the sound to the first sample in the sound buffer.
			/// </summary>
			public void Rewind()
			{
				myOffset = 0;
			}

			/// <summary>
			/// Stop playback of the sound.
			/// </summary>
			public void Stop()
			{
				// Moving the offset to the end also makes MixBuffer treat the sound as finished.
				myOffset = mySize;
				myStop = true;
			}
		}

		/// <summary>
		/// Custom windows for windows CE for reading window events back from the waveOut CE
		/// driver.
		/// </summary>
		private class MyWaveOutMsgWindow : MessageWindow
		{
			public delegate void Callback(IntPtr waveHdrPtr);

			private Callback mBufferDoneCallback = null;

			public void SetBufferDoneCallback(Callback cb)
			{
				mBufferDoneCallback = cb;
			}

			protected override void WndProc(ref Microsoft.WindowsCE.Forms.Message m)
			{
				if (m.Msg == MyWaveOut.MM_WOM_DONE)
				{
					if (mBufferDoneCallback != null)
					{
						// LParam carries the WAVEHDR pointer that the device has finished playing.
						mBufferDoneCallback(m.LParam);
					}
				}
				base.WndProc(ref m);
			}

		}
	}
}
