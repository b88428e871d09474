using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SoundPPCLibray;
using Xunit;

namespace SoundPPCLibray.Tests
{
	/// <summary>
	/// Plays through the coredll stand-in, whose device writes what it gets to WAVEOUT_FILE.
	/// </summary>
	public class SoundPlayerTests
	{
		/// <summary>
		/// A canonical 44-byte header for 8-bit mono 11025 Hz PCM, then the samples.
		/// </summary>
		public static byte[] Wav(byte[] samples)
		{
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write(Encoding.ASCII.GetBytes("RIFF"));
			writer.Write(36 + samples.Length);
			writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
			writer.Write(16);
			writer.Write((ushort)1);
			writer.Write((ushort)1);
			writer.Write(11025);
			writer.Write(11025);
			writer.Write((ushort)1);
			writer.Write((ushort)8);
			writer.Write(Encoding.ASCII.GetBytes("data"));
			writer.Write(samples.Length);
			writer.Write(samples);
			return stream.ToArray();
		}

		/// <summary>
		/// Samples rising from 0 to 255 along the sound, so each part of it can be told apart.
		/// </summary>
		public static byte[] Ramp(int length)
		{
			byte[] samples = new byte[length];
			for (int i = 0; i < length; i++)
			{
				samples[i] = (byte)(i * 256L / length);
			}
			return samples;
		}

		private static MySound Sound(byte[] samples, bool autoRepeat)
		{
			return new MySound("sound", autoRepeat, new MyWavStreamReader(new MemoryStream(Wav(samples))));
		}

		/// <summary>
		/// Runs a job on a new player and gives what reached its device.
		/// </summary>
		private static byte[] Device(Action<SoundPlayer> job)
		{
			string file = Path.GetTempFileName();
			Environment.SetEnvironmentVariable("WAVEOUT_FILE", file);
			SoundPlayer player = new SoundPlayer();
			try
			{
				job(player);
			}
			finally
			{
				player.Dispose();
			}
			byte[] played = File.ReadAllBytes(file);
			File.Delete(file);
			return played;
		}

		[Fact]
		public void CreateSoundBufferReadsWavAndRefusesAnyOtherHeader()
		{
			byte[] samples = Ramp(100);
			Device(player =>
			{
				MySoundReader reader = (MySoundReader)player.CreateSoundBuffer(new MemoryStream(Wav(samples)));
				Assert.Equal(samples.Length, reader.Size());
				byte[] read = new byte[samples.Length];
				Assert.True(reader.Read(read, 0, samples.Length));
				Assert.Equal(samples, read);

				// RIFF tag and length, WAVE and fmt tags, fmt length, format, channels, rate,
				// byte rate, block align, bits and data tag: each changed alone.
				int[] offsets = { 0, 4, 8, 12, 16, MyWaveOut.WF_OFFSET_FORMATTAG, MyWaveOut.WF_OFFSET_CHANNELS,
					MyWaveOut.WF_OFFSET_SAMPLESPERSEC, MyWaveOut.WF_OFFSET_AVGBYTESPERSEC,
					MyWaveOut.WF_OFFSET_BLOCKALIGN, MyWaveOut.WF_OFFSET_BITSPERSAMPLE, 36 };
				foreach (int offset in offsets)
				{
					byte[] wav = Wav(samples);
					wav[offset]++;
					Assert.Throws<ArgumentOutOfRangeException>(() => player.CreateSoundBuffer(new MemoryStream(wav)));
				}
				byte[] shortWav = Wav(samples).Take(43).ToArray();
				Assert.Throws<ArgumentOutOfRangeException>(() => player.CreateSoundBuffer(new MemoryStream(shortWav)));
				Assert.Throws<ArgumentOutOfRangeException>(() => player.CreateSoundBuffer(new MemoryStream(Wav(new byte[0]))));
			});
		}

		[Fact]
		public void PlayedSoundReachesTheDevice()
		{
			byte[] samples = Ramp(5512);
			MySound sound = Sound(samples, false);
			byte[] played = Device(player =>
			{
				Assert.True(player.HasSoundHandle);
				Assert.True(player.Play(sound));
				Assert.True(player.Wait(sound));
			});
			// Exactly the sound, though its length is no multiple of the buffer.
			Assert.Equal(samples, played);
		}

		[Fact]
		public void AutoRepeatPlaysTheSoundOverAndOverUntilStop()
		{
			byte[] samples = Ramp(1000);
			MySound sound = Sound(samples, true);
			long stopped = 0;
			byte[] played = Device(player =>
			{
				player.Play(sound);
				Thread.Sleep(300);
				player.Stop(sound);
				player.Wait(sound);
				stopped = new FileInfo(Environment.GetEnvironmentVariable("WAVEOUT_FILE")).Length;
				Thread.Sleep(300);
			});
			Assert.Equal(stopped, played.Length);
			// Each turn follows the last with nothing between.
			int turns = played.Length / samples.Length;
			Assert.True(turns > 1);
			Assert.Equal(Enumerable.Repeat(samples, turns).SelectMany(b => b), played);
		}

		[Fact]
		public void PlayRestartsAPlayingSoundOnlyWhenAsked()
		{
			byte[] samples = Ramp(22050);
			MySound sound = Sound(samples, false);
			byte[] played = Device(player =>
			{
				player.Play(sound);
				Thread.Sleep(200);
				Assert.True(player.Play(sound, false));
				Thread.Sleep(200);
				Assert.True(player.Play(sound, true));
				player.Wait(sound);
			});
			// What was played up to the restart, then the whole sound once more.
			int restart = played.Length - samples.Length;
			Assert.True(restart > 0);
			Assert.Equal(samples.Take(restart), played.Take(restart));
			Assert.Equal(samples, played.Skip(restart));
		}

		[Fact]
		public void SoundsPlayedTogetherAreAddedAroundSilenceAndClamped()
		{
			// Both repeat every four samples, so the sum keeps its pattern whichever buffer the
			// second sound starts in.
			MySound first = Sound(Enumerable.Repeat(new byte[] { 0x90, 0xF0, 0x10, 0x80 }, 3072).SelectMany(b => b).ToArray(), false);
			MySound second = Sound(Enumerable.Repeat(new byte[] { 0xA0, 0xD0, 0x20, 0x80 }, 3072).SelectMany(b => b).ToArray(), false);
			byte[] played = Device(player =>
			{
				player.Play(first);
				player.Play(second);
				player.Wait(first);
				player.Wait(second);
			});
			Assert.Contains("B0-FF-00-80", BitConverter.ToString(played));
		}

		[Fact]
		public void StopEndsASoundEarly()
		{
			byte[] samples = Ramp(22050);
			MySound sound = Sound(samples, false);
			byte[] played = Device(player =>
			{
				player.Play(sound);
				Thread.Sleep(300);
				Assert.True(player.Stop(sound));
				Assert.True(player.Wait(sound));
			});
			Assert.True(played.Length < samples.Length);

			// Played again before the mixer has let it go, a stopped sound starts from its beginning.
			played = Device(player =>
			{
				player.Play(sound);
				Thread.Sleep(300);
				player.Stop(sound);
				Assert.True(player.Play(sound, false));
				player.Wait(sound);
			});
			Assert.Equal(samples, played.Skip(played.Length - samples.Length));
		}

		[Fact]
		public void MutedPlayerPlaysNothing()
		{
			MySound sound = Sound(Ramp(1000), false);
			byte[] played = Device(player =>
			{
				player.Mute = true;
				Assert.False(player.Play(sound));
			});
			Assert.Empty(played);
		}

		[Fact]
		public void PlayerTakesTheFormatTheDeviceHas()
		{
			byte[] samples = Ramp(3000);
			MySound sound = Sound(samples, false);
			try
			{
				Environment.SetEnvironmentVariable("WAVEOUT_FORMAT", "2:11025:8");
				byte[] played = Device(player =>
				{
					player.Play(sound);
					player.Wait(sound);
				});
				Assert.Equal(samples.SelectMany(b => new byte[] { b, b }), played);

				Environment.SetEnvironmentVariable("WAVEOUT_FORMAT", "1:8000:8");
				Device(player => Assert.False(player.HasSoundHandle));
			}
			finally
			{
				Environment.SetEnvironmentVariable("WAVEOUT_FORMAT", null);
			}
		}
	}
}
