/*
 * Checks SoundStorage against real files: AddSound reads a wav from the library's folder and
 * stores it under its id, keeps the first sound of an id, and refuses a broken header; ClearSounds
 * ends a sound still playing on a player.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SoundPPCLibray;
using Xunit;

namespace SoundPPCLibray.Tests
{
	public class SoundStorageTests
	{
		[Fact]
		public void AddSoundKeepsWavFilesFromTheLibraryFolderById()
		{
			byte[] samples = SoundPlayerTests.Ramp(500);
			// AddSound finds its files in this folder, so the test writes them here.
			string folder = Path.GetDirectoryName(typeof(SoundStorage).Assembly.Location);
			File.WriteAllBytes(Path.Combine(folder, "kept.wav"), SoundPlayerTests.Wav(samples));
			// A hundred zero bytes carry no RIFF header, so adding this file must throw and store
			// nothing.
			File.WriteAllBytes(Path.Combine(folder, "broken.wav"), new byte[100]);
			SoundStorage storage = new SoundStorage();

			storage.AddSound("kept", "kept.wav", true);
			MySound sound = storage["kept"];
			Assert.Equal("kept", sound.ID);
			Assert.True(sound.IsAutoRepeat);
			MySoundReader reader = (MySoundReader)sound.SoundData;
			byte[] read = new byte[samples.Length];
			Assert.True(reader.Read(read, 0, samples.Length));
			Assert.Equal(samples, read);

			// The first sound of an id is kept: this file is never opened.
			storage.AddSound("kept", "missing.wav", false);
			Assert.Same(sound, storage["kept"]);

			Assert.Throws<ArgumentOutOfRangeException>(() => storage.AddSound("broken", "broken.wav", false));
			Assert.Null(storage["broken"]);

			// Cleared while it plays over and over, the sound leaves the player.
			SoundPlayer player = new SoundPlayer();
			player.Play(sound);
			storage.ClearSounds();
			// Run on a task so that a Wait that never returns fails after 2000 ms instead of
			// hanging the test.
			Assert.True(Task.Run(() => player.Wait(sound)).Wait(2000));
			player.Dispose();
			Assert.Null(storage["kept"]);
			// Once cleared, the sound's reader gives no more data.
			Assert.False(reader.Read(read, 0, samples.Length));
		}
	}
}
